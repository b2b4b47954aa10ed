/*
 * Maps stored access and refresh tokens to the plugin_credentials table through attribute-named
 * columns.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Hydrogen.Net.Core.Models
{
    /// <summary>
    /// Tokens of the CAD plug-in, stored in avail.db.
    /// </summary>
    [Table("plugin_credentials")]
    public class PluginCredentials
    {
        /// <summary>
        /// Id is the primary key, so each Guid holds at most one token pair.
        /// </summary>
        [Key]
        [Column("id")]
        public Guid Id { get; set; }

        [Column("access_token")]
        public string AccessToken { get; set; }

        [Column("refresh_token")]
        public string RefreshToken { get; set; }
    }
}
