/*
 * Base for chained thumbnail handlers: each subclass implements HandleAsync and, when it cannot
 * produce a result, calls NextAsync to pass the same Content and ThumbnailType on to its
 * successor. The protected helpers read Content and ThumbnailType, so a subclass must set both
 * before it calls FirstFile, NextAsync or LoadImageAsync. A chain ends with a null result when no
 * successor remains or the token is cancelled.
 */
using AVAIL.Infrastructure.Interfaces;
using AVAIL.Infrastructure.Interfaces.Strategies;
using Hydrogen.Net.Core.Extensions;
using Hydrogen.Net.Helpers;
using Hydrogen.Net.Services;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Hydrogen.Net.Strategies
{
	public abstract class ThumbnailProvider : StrategyBase, IThumbnailProvider
	{
		protected IThumbnailProvider _nextHandler;
		protected ISettingsService _settingsService;

		#region Properties

		/// <summary>
		/// Gets the content.
		/// </summary>
		/// <value>
		/// The content.
		/// </value>
		public IContent Content { get; protected set; }
		/// <summary>
		/// Gets the type of the thumbnail.
		/// </summary>
		/// <value>
		/// The type of the thumbnail.
		/// </value>
		public ThumbnailType ThumbnailType { get; protected set; }
		protected ISettingsService SettingsService
		{
			get { return _settingsService; }
		}
		#endregion Properties

		/// <summary>
		/// Initializes a new instance of the <see cref="ThumbnailProvider"/> class.
		/// </summary>
		/// <param name="service">The service.</param>
		public ThumbnailProvider(AServiceBase service) : this(service, null) { }
		/// <summary>
		/// Initializes a new instance of the <see cref="ThumbnailProvider"/> class.
		/// </summary>
		/// <param name="service">The service.</param>
		/// <param name="successor">The successor.</param>
		public ThumbnailProvider(AServiceBase service, IThumbnailProvider successor)
			:base(service)
		{
			// The as cast leaves the field null when the service does not implement
			// ISettingsService, so SettingsService can return null.
			_settingsService = service as ISettingsService;
			_nextHandler = successor;

		}
		public abstract Task<object> HandleAsync(IContent content, ThumbnailType thumbnailType, CancellationToken token);

		/// <summary>
		/// Returns the first location, in collection order, that is not a URL and names an existing
		/// file once environment variables are expanded, or null if none does; for example, a URL
		/// entry is skipped and "%TEMP%\a.png" is checked at its expanded path.
		/// </summary>
		protected FileInfo FirstFile()
		{
			var files = new List<FileInfo>();

			for (int i = 0; i < Content.Locations.Count; i++)
			{
				var location = Content.Locations.ElementAt(i).Value;

				if (!location.IsValidUrl() && FileExists(Environment.ExpandEnvironmentVariables(location), out FileInfo fileInfo))
				{
					files.Add(fileInfo);
					break;
				}
			}

			return files.FirstOrDefault();
		}
		private static bool FileExists(String filePath, out FileInfo fileInfo)
		{
			fileInfo = null;
			var exists = false;

			if (!Directory.Exists(Path.GetDirectoryName(filePath)))
			{
				exists = false;
			}

			var info = new FileInfo(filePath);

			// True is returned and fileInfo assigned only when the file exists; otherwise the out
			// value stays null.
			if (info.Exists)
			{
				exists = true;
				fileInfo = info;
			}

			return exists;
		}

		public IThumbnailProvider Successor
		{
			get
			{
				return this._nextHandler;
			}
			set
			{
				this._nextHandler = value;
			}
		}

		protected bool GetImageFile(string path, out string imageFile)
		{
			return ThumbnailHelper.GetImageFile(path, out imageFile);
		}

		protected Task<object> NextAsync(CancellationToken token)
		{
			// Cancellation stops the chain here with a null result rather than an exception.
			if (_nextHandler == null || token.IsCancellationRequested)
			{
				return Task.FromResult<object>(null);
			}

			return _nextHandler.HandleAsync(Content, ThumbnailType, token);
		}

		protected async Task<object> LoadImageAsync(string path, CancellationToken token)
		{
			object result = null;

			// An already cancelled token returns null without calling the helper.
			if (token.IsCancellationRequested)
			{
				return result;
			}

			result = await ThumbnailHelper.LoadThumbnailAsync(path, ThumbnailType, token);

			return result;
		}
	}
}
