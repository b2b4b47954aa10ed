/*
 * Gives derived classes a protected Windows Forms component container that starts out null.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace Hydrogen.Net.Services.Authentication.SSO
{
    class WinFormsWebViewBase
    {
        protected IContainer components = null;

        public WinFormsWebViewBase()
        {

        }
    }
}
