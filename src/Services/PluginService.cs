/*
 * Links the desktop application to a plug-in client over a named pipe whose name includes the
 * current Windows session id. Outbound, Send, Drag and DownloadComplete each build a flat
 * string-to-string dictionary tagged with a "type" key. They push it as JSON and then call
 * RevitMessageHelper.SendRevitWindowMessage. Inbound text arrives through OnClientMessage and is
 * dispatched by InterpretMessageCommand according to its "type". Every outbound push records
 * _content, _channel and _parameterNamespace, and a later "addtags" message relies on those
 * fields. Init starts the server from the constructor, and OnShutdown, triggered by the
 * application-exit event, stops it and nulls it, after which CanSend is false.
 */
using AVAIL.Infrastructure.Events;
using AVAIL.Infrastructure.Interfaces;
using AVAIL.Infrastructure.Models;
using AVAIL.NamedPipe;
using Hydrogen.Net.Core.Authorization;
using Hydrogen.Net.Core.Events;
using Hydrogen.Net.Core.Events.ChannelEvents;
using Hydrogen.Net.Core.Models;
using Hydrogen.Net.Core.Models.Analytics;
using Hydrogen.Net.Exceptions;
using Hydrogen.Net.Helpers;
using Microsoft.Toolkit.Uwp.Notifications;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Dimension = AVAIL.Infrastructure.Analytics.Enums.Dimension;

namespace Hydrogen.Net.Services
{
    public class PluginService : AServiceBase, AVAIL.Infrastructure.Interfaces.IPluginService
    {
        #region Fields

        /// <summary>
        /// Matched against the lowercased first location of a content item in CanHandleDrag, so
        /// "Door.RFA" counts as ".rfa".
        /// </summary>
        private static readonly string[] DRAG_FILETYPES = new string[] { ".rpc", ".rfa", ".rvt", ".itm", ".rte", ".rft" };
        /// <summary>
        /// Static, so every instance shares it, and nothing in this class removes entries. It maps
        /// a harvest parent id to that parent's first location, so each parent is fetched through
        /// ContentService at most once per process once a lookup succeeds.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Guid, string> _harvestCache = new System.Collections.Generic.Dictionary<Guid, string>();
        /// <summary>
        /// Holds connection names, which the connect handler adds and the disconnect handler
        /// removes; because it is a set, a repeated name is stored once.
        /// </summary>
        private readonly ISet<string> _clients = new HashSet<string>();
        /// <summary>
        /// Overwritten by each inbound message, so it only reflects the message currently being
        /// interpreted.
        /// </summary>
        private Dictionary<string, string> _messageList = new Dictionary<string, string>();
        /// <summary>
        /// Holds the batch from the latest outbound push. AddTag matches incoming DTOs against it
        /// by Avaid, so tags can only land on items from that push.
        /// </summary>
        private IEnumerable<IContent> _content = new List<IContent>();
        private NamedPipeServer<string> _server;
        /// <summary>
        /// Holds the channel of the last push: the real one, the "Unknown" placeholder, or null
        /// after a palette push. AddTag and DownloadComplete both read it.
        /// </summary>
        private IChannel _channel;
        /// <summary>
        /// Rebuilt on every Send or Drag from the first stored credential's NamespaceId and used
        /// for the parameters AddTag creates.
        /// </summary>
        private IParameterNamespace _parameterNamespace;

        #endregion Fields

        #region Properties

        internal IChannelService ChannelService { get; set; }

        internal IContentService ContentService { get; set; }

        internal IParameterService ParameterService { get; set; }

        internal INotificationService NotificationService { get; set; }

        public IAnalyticsService AnalyticsService { get; set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Init runs last, so the services are assigned before any pipe client can trigger a
        /// handler that uses them.
        /// </summary>
        public PluginService(ILoginService loginService, IChannelService channelService, IContentService contentService,
            IParameterService parameterService, IAnalyticsService analyticsService, INotificationService notificationService) : base(loginService)
        {
            ChannelService = channelService;
            ContentService = contentService;
            ParameterService = parameterService;
            AnalyticsService = analyticsService;
            NotificationService = notificationService;
            Init();
        }


        private void Init()
        {
            try
            {
                // Each Windows session gets its own pipe; in session 2 the name is the fixed
                // prefix followed by "2".
                _server = new NamedPipeServer<string>("AvailPluginV2" + Process.GetCurrentProcess().SessionId.ToString());
                // The handlers are attached before Start, so a client that connects at once is
                // still seen.
                _server.ClientConnected += OnClientConnected;
                _server.ClientDisconnected += OnClientDisconnected;
                _server.ClientMessage += OnClientMessage;
                _server.Error += OnError;
                _server.Start();
            }
            catch (Exception e)
            {
                // If the constructor throws, _server stays null and CanSend reports false, so
                // every push becomes a no-op. If Start throws, _server is already assigned.
                LOG.Error("Initializing Named Pipe Server ERROR", e);
            }

            // This sits outside the try, so the exit handler is registered even when the pipe
            // failed to start.
            EventAggregator.GetEvent<ApplicationExitingEvent>().Subscribe(OnShutdown);
        }

        /// <summary>
        /// Stops the server and detaches its handlers. Clearing _server makes CanSend false, so
        /// later Send, Drag and DownloadComplete calls return without doing anything.
        /// </summary>
        public void OnShutdown(ApplicationExitingEventArgs arg)
        {
            if (_server == null)
            {
                return;
            }

            _server.Stop();
            _server.ClientConnected -= OnClientConnected;
            _server.ClientDisconnected -= OnClientDisconnected;
            _server.ClientMessage -= OnClientMessage;
            _server.Error -= OnError;
            _server = null;
        }


        /// <summary>
        /// With a null channel, the "Unknown" placeholder with an empty id supplies the channel
        /// name and the DTOs, and no parameters are fetched. The Content value is itself a JSON
        /// string inside the outer JSON object, so the client must decode it twice.
        /// </summary>
        public virtual async Task Send(IChannel channel, IEnumerable<IContent> content, bool isAuthor = false)
        {
            if (!CanSend(channel, content))
            {
                return;
            }

            Dictionary<string, string> items = new Dictionary<string, string>();

            try
            {
                // Materialized so the source is enumerated once and AddTag later searches a fixed
                // snapshot.
                _content = content.ToList();
                _channel = channel ?? new Channel
                {
                    Id = Guid.Empty,
                    Name = "Unknown",
                };

                items.Add("type", "message");
                items.Add("Channel", _channel.Name);
                // bool.ToString yields "True" or "False", and the client receives these flags as
                // text.
                items.Add("IsAuthor", isAuthor.ToString());
                items.Add("IsLicensed", ApplicationContext.LocalCredentials.IsLicensed.ToString());
                items.Add("CanAddTag", _channel.GetObject<bool>("Channel.{0}.AddTag").ToString());

                List<PluginContentDTO> contentSelectedItems = _content.Select(c => new PluginContentDTO(_channel, c)).ToList();

                foreach (PluginContentDTO item in contentSelectedItems)
                {
                    // This tests the original argument rather than _channel, so the placeholder
                    // channel never causes a parameter lookup.
                    if (channel != null)
                    {
                        var parameters = await ParameterService.GetParametersAsync(_channel, item.Content.Id, System.Threading.CancellationToken.None);
                        item.SetParameters(parameters);
                    }

                    item.VirtualThumbnail = item.Content.Thumbnail?.SmallPreview;
                    await AddHarvestDataAsync(item);
                }

                // First throws InvalidOperationException when the repository returns no
                // credentials. The general catch logs it, and nothing is pushed.
                _parameterNamespace = new ParameterNamespace { Id = AvailClient.CredentialsRepository.Get().First().NamespaceId };

                items.Add("Content", JsonConvert.SerializeObject(contentSelectedItems));

                string json = JsonConvert.SerializeObject(items);

                // The window message is sent only after PushMessage returns without throwing.
                _server.PushMessage(json);
                RevitMessageHelper.SendRevitWindowMessage();
            }
            catch (TimeoutException ex)
            {
                LOG.Debug("Named Pipe Timeout Exception", ex);
            }
            catch (Exception ex)
            {
                LOG.Error("Error failed to send Named Pipe message", ex);
            }
        }

        /// <summary>
        /// For a palette, the Channel label is "Palette | " plus the palette name, for example
        /// "Palette | Doors", and CanAddTag is always "False". _channel becomes null, so later
        /// addtags replies are not persisted, and DownloadComplete builds its DTO with a null
        /// channel.
        /// </summary>
        public virtual async Task Send(Palette palette, IEnumerable<IContent> content)
        {
            if (!CanSend(null, content))
            {
                return;
            }

            Dictionary<string, string> items = new Dictionary<string, string>();

            try
            {
                _content = content.ToList();
                _channel = null;

                items.Add("type", "message");
                items.Add("Channel", ("Palette | " + palette.Name));
                items.Add("IsAuthor", false.ToString());
                items.Add("IsLicensed", ApplicationContext.LocalCredentials.IsLicensed.ToString());
                items.Add("CanAddTag", false.ToString());

                List<PluginContentDTO> contentSelectedItems = _content.Select(c => new PluginContentDTO(palette, c)).ToList();

                foreach (PluginContentDTO item in contentSelectedItems)
                {
                    item.VirtualThumbnail = item.Content.Thumbnail?.SmallPreview;
                    await AddHarvestDataAsync(item);
                }

                _parameterNamespace = new ParameterNamespace { Id = AvailClient.CredentialsRepository.Get().First().NamespaceId };

                items.Add("Content", JsonConvert.SerializeObject(contentSelectedItems));

                string json = JsonConvert.SerializeObject(items);

                _server.PushMessage(json);
                RevitMessageHelper.SendRevitWindowMessage();
            }
            catch (TimeoutException ex)
            {
                LOG.Debug("Named Pipe Timeout Exception", ex);
            }
            catch (Exception ex)
            {
                LOG.Error("Error failed to send Named Pipe message", ex);
            }
        }

        /// <inheritdoc />
        public async Task InterpretMessageCommand(string message)
        {
            // The message must be a flat JSON object of string values. A missing key or bad JSON
            // throws, the catch logs it at debug level, and an unknown type falls through to
            // default and is ignored. ToLower makes the match case-insensitive, so "AddTags"
            // reaches the "addtags" case.
            try
            {
                _messageList = JsonConvert.DeserializeObject<Dictionary<string, string>>(message);
                PluginContentDTO selectedDto = null;

                switch (_messageList["type"].ToLower())
                {
                    case "analytics2":
                        // Nested values arrive as JSON strings and are deserialized a second time
                        // into their own types.
                        PluginEventActivity pluginEventActivity = JsonConvert.DeserializeObject<PluginEventActivity>(_messageList["pluginActivity"]);
                        selectedDto = JsonConvert.DeserializeObject<PluginContentDTO>(_messageList["Content"]);

                        Track(selectedDto, pluginEventActivity);
                        break;

                    case "search":
                        SearchEventArgs searchEventArgs = JsonConvert.DeserializeObject<SearchEventArgs>(_messageList["query"]);
                        SendSearch(searchEventArgs);
                        break;

                    case "notification":
                        ShowToastMessage(JsonConvert.DeserializeObject<List<string>>(_messageList["Content"]));
                        break;

                    case "handshake":
                        // The plug-in keeps credentials of its own; the session's tokens are not sent to a pipe client.
                        Newtonsoft.Json.Linq.JObject localCredentials = Newtonsoft.Json.Linq.JObject.FromObject(ApplicationContext.LocalCredentials);
                        // Removing keys from the JObject changes only the serialized copy;
                        // ApplicationContext.LocalCredentials itself is untouched.
                        localCredentials.Remove(nameof(LocalCredentials.AccessToken));
                        localCredentials.Remove(nameof(LocalCredentials.RefreshToken));
                        Dictionary<string, string> pluginInit = new Dictionary<string, string>
                        {
                            {"type","handshake" },
                            {"Plugin.SeeProjectMode", ApplicationContext.LocalCredentials.GetObject<bool>("Plugin.SeeProjectMode").ToString() },
                            {"ThumbnailLocation", ApplicationContext.LocalCredentials.GetObject<string>("ThumbnailLocation") },
                            {"Claims", JsonConvert.SerializeObject(GetPluginClaims())},
                            {"LocalCredentials", localCredentials.ToString(Formatting.None)}
                        };

                        // Unlike content pushes, the handshake reply is not followed by a window
                        // message.
                        _server.PushMessage(JsonConvert.SerializeObject(pluginInit));

                        break;

                    case "addtags":
                        selectedDto = JsonConvert.DeserializeObject<PluginContentDTO>(_messageList["Content"]);
                        Dictionary<string, List<string>> parameters = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(_messageList["Parameters"]);
                        // It is awaited, so an exception from AddTag reaches the catch below
                        // instead of being lost.
                        await AddTag(selectedDto, parameters);
                        break;

                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // The exception is concatenated into the text, so its full string form is logged.
                LOG.Debug("Badly formatted message recieved from named pipe. Error: " + ex);
            }


        }


        /// <summary>
        /// The parameters are ignored, and the answer depends only on a live server and
        /// RevitMessageHelper.IsRevitOpen. Subclasses may override it, since it is virtual.
        /// </summary>
        public virtual bool CanSend(IChannel channel = null, IEnumerable<IContent> content = null)
        {
            return _server != null && RevitMessageHelper.IsRevitOpen();
        }

        /// <summary>
        /// Unlike Send, this fetches parameters for every item, including with the empty-id
        /// placeholder. It adds CanAddTag only for a real channel and sends no Channel, IsAuthor or
        /// IsLicensed keys.
        /// </summary>
        public virtual async Task Drag(IChannel channel, IEnumerable<IContent> content)
        {
            if (!CanSend(channel, content))
            {
                return;
            }

            Dictionary<string, string> items = new Dictionary<string, string>();

            try
            {
                _content = content.ToList();
                _channel = channel ?? new Channel
                {
                    Id = Guid.Empty,
                    Name = "Unknown",
                };

                items.Add("type", "drag");

                List<PluginContentDTO> contentSelectedItems = _content.Select(c => new PluginContentDTO(_channel, c)).ToList();

                foreach (PluginContentDTO item in contentSelectedItems)
                {
                    var parameters = await ParameterService.GetParametersAsync(_channel, item.Content.Id, System.Threading.CancellationToken.None);
                    item.VirtualThumbnail = item.Content.Thumbnail?.SmallPreview;
                    item.SetParameters(parameters);
                    await AddHarvestDataAsync(item);
                }

                _parameterNamespace = new ParameterNamespace { Id = AvailClient.CredentialsRepository.Get().First().NamespaceId };

                items.Add("Content", JsonConvert.SerializeObject(contentSelectedItems));

                if (channel != null)
                {
                    items.Add("CanAddTag", channel.GetObject<bool>("Channel.{0}.AddTag").ToString());
                }

                string json = JsonConvert.SerializeObject(items);

                _server.PushMessage(json);
                RevitMessageHelper.SendRevitWindowMessage();
            }
            catch (TimeoutException ex)
            {
                LOG.Debug("Named Pipe Timeout Exception", ex);
            }
            catch (Exception ex)
            {
                LOG.Error("Error failed to send Named Pipe drag message", ex);
            }
        }

        /// <summary>
        /// The palette drag fetches no parameters, leaves _channel null and sends only the type and
        /// Content keys.
        /// </summary>
        public virtual async Task Drag(Palette palette, IEnumerable<IContent> content)
        {
            if (!CanSend(null, content))
            {
                return;
            }

            Dictionary<string, string> items = new Dictionary<string, string>();

            try
            {
                _content = content.ToList();
                _channel = null;

                items.Add("type", "drag");

                List<PluginContentDTO> contentSelectedItems = _content.Select(c => new PluginContentDTO(palette, c)).ToList();

                foreach (PluginContentDTO item in contentSelectedItems)
                {
                    item.VirtualThumbnail = item.Content.Thumbnail?.SmallPreview;
                    await AddHarvestDataAsync(item);
                }

                _parameterNamespace = new ParameterNamespace { Id = AvailClient.CredentialsRepository.Get().First().NamespaceId };

                items.Add("Content", JsonConvert.SerializeObject(contentSelectedItems));

                string json = JsonConvert.SerializeObject(items);

                _server.PushMessage(json);
                RevitMessageHelper.SendRevitWindowMessage();
            }
            catch (TimeoutException ex)
            {
                LOG.Debug("Named Pipe Timeout Exception", ex);
            }
            catch (Exception ex)
            {
                LOG.Error("Error failed to send Named Pipe drag message", ex);
            }
        }

        /// <summary>
        /// Content whose first location ends in a listed extension qualifies and, when CanSend is
        /// false, just yields false. Otherwise the metadata path marks harvest content, and for
        /// harvest content an unavailable host raises PluginException instead of returning false.
        /// </summary>
        public virtual bool CanHandleDrag(IContent content)
        {
            bool canHandle = false;
            string locationValue = content.Locations.FirstOrDefault()?.Value?.ToLowerInvariant();

            if ((locationValue != null && DRAG_FILETYPES.Any(x => locationValue.EndsWith(x))) || (content.Locations.FirstOrDefault()?.Value?.ToLowerInvariant().EndsWith(".rfa") == true) || (content.Locations.FirstOrDefault()?.Value?.ToLowerInvariant().EndsWith(".rvt") == true))
            {
                canHandle = true;
            }
            else if (content.Metadata.Any())
            {
                // Handle original harvest content.
                string metadataSource = content.Metadata.FirstOrDefault(x => x.Owner == "365311e3-32da-4d4a-9ff0-16a53cc7ddb3")?.Collection
                                    .FirstOrDefault(x => x?.Key == "Source")?.Value;

                canHandle = metadataSource == "91dae71c-4129-4010-97e1-df6a6f7abab2";

                if (canHandle && !CanSend())
                {
                    throw new PluginException("This Content requires an active session of Revit running in order to be used.");
                }
            }

            return canHandle && CanSend();
        }

        /// <summary>
        /// Only an ".rpc" location qualifies directly, which is narrower than the drag list.
        /// Harvest content follows the same metadata rule and exception as CanHandleDrag.
        /// </summary>
        public virtual bool CanHandleDoubleClick(IContent content)
        {
            bool canHandle = false;

            if (content.Locations.FirstOrDefault()?.Value?.ToLowerInvariant().EndsWith(".rpc") == true)
            {
                canHandle = true;
            }
            else if (content.Metadata.Count > 0)
            {
                string metadataSource = content.Metadata.FirstOrDefault(x => x.Owner == "365311e3-32da-4d4a-9ff0-16a53cc7ddb3")?.Collection
                    .FirstOrDefault(x => x?.Key == "Source")?.Value;

                canHandle = metadataSource == "91dae71c-4129-4010-97e1-df6a6f7abab2";

                if (canHandle && !CanSend())
                {
                    throw new PluginException("This Content requires an active session of Revit running in order to be used.");
                }
            }

            return canHandle && CanSend();
        }

        /// <summary>
        /// Replaces _content with this single item, so a later addtags can only target it. The DTO
        /// uses whatever _channel the last push left, which may be null. The method runs
        /// synchronously and returns a completed task.
        /// </summary>
        public Task DownloadComplete(IContent content, string file)
        {
            if (!CanSend())
            {
                return Task.CompletedTask;
            }

            Dictionary<string, string> items = new Dictionary<string, string>();

            try
            {
                _content = new List<IContent> { content };
                items.Add("type", "download");

                items.Add("Filepath", file);

                items.Add("Content", JsonConvert.SerializeObject(new PluginContentDTO(_channel, content)));

                string json = JsonConvert.SerializeObject(items);

                _server.PushMessage(json);
                RevitMessageHelper.SendRevitWindowMessage();
            }
            catch (TimeoutException ex)
            {
                LOG.Debug("Named Pipe Timeout Exception", ex);
            }
            catch (Exception ex)
            {
                LOG.Error("Error failed to send Named Pipe download message", ex);
            }

            return Task.CompletedTask;
        }

        public bool CanHandleDownloadComplete(IContent content, string file)
        {
            // For example, "Tree.RPC" gives true while CanSend holds; any other extension gives
            // false.
            return CanSend() && file.ToLowerInvariant().EndsWith(".rpc");
        }

        /// <summary>
        /// Copies the metadata onto the DTO whenever any exists. For harvest content with no
        /// Filepath, it resolves one from the ParentId entry, first through _harvestCache and then
        /// through ContentService. A ParentId that does not parse as a Guid leaves Filepath unset.
        /// </summary>
        private async Task AddHarvestDataAsync(PluginContentDTO item)
        {
            if (item.Content.Metadata.Count > 0)
            {
                // Handle original harvest content.
                var source = item.Content.Metadata.FirstOrDefault(x => x.Owner == "365311e3-32da-4d4a-9ff0-16a53cc7ddb3")
                    ?.Collection.FirstOrDefault(x => x?.Key == "Source");

                item.Metadata = item.Content.Metadata;

                if (source != null && source.Value == "91dae71c-4129-4010-97e1-df6a6f7abab2")
                {
                    item.IsHarvestContent = true;

                    if (string.IsNullOrEmpty(item.Filepath))
                    {
                        MetadataItem parentRevitId = item.Content.Metadata.FirstOrDefault(x => x.Owner == "365311e3-32da-4d4a-9ff0-16a53cc7ddb3")?.Collection.FirstOrDefault(x => x?.Key == "ParentId");

                        if (parentRevitId != null && Guid.TryParse(parentRevitId.Value, out Guid parentId))
                        {
                            // A parent with no locations caches a null path, so later items with
                            // that parent also get null without fetching again. A null fetch
                            // result is not cached and is retried next time.
                            if (_harvestCache.ContainsKey(parentId))
                            {
                                item.Filepath = _harvestCache[parentId];
                            }
                            else
                            {
                                var revitParentContent = await ContentService.GetAsync(parentId);

                                if (revitParentContent != null)
                                {
                                    var filePath = revitParentContent.Locations.FirstOrDefault()?.Value;
                                    _harvestCache[parentId] = filePath;
                                    item.Filepath = filePath;
                                }
                            }
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Publishes ResendPluginMessage, with no payload, on every connection, reconnects
        /// included.
        /// </summary>
        private void OnClientConnected(NamedPipeConnection<string, string> connection)
        {
            _clients.Add(connection.Name);
            EventAggregator.GetEvent<ResendPluginMessage>().Publish();
        }

        private void OnClientDisconnected(NamedPipeConnection<string, string> connection)
        {
            _clients.Remove(connection.Name);
        }

        /// <summary>
        /// Null, empty or whitespace-only messages are dropped before parsing.
        /// </summary>
        private async void OnClientMessage(NamedPipeConnection<string, string> connection, string message)
        {
            if (string.IsNullOrEmpty(message?.Trim()))
            {
                return;
            }

            await InterpretMessageCommand(message);
        }

        private void OnError(Exception exception)
        {
            LOG.Error("Named pipe error.", exception);
        }

        /// <summary>
        /// Forwards the client's query unchanged to SearchEvent subscribers.
        /// </summary>
        private void SendSearch(SearchEventArgs args)
        {
            EventAggregator.GetEvent<SearchEvent>().Publish(args);
        }

        /// <summary>
        /// The client's DTO is replaced by the matching local content. Each key and value becomes a
        /// Parameter in the last namespace, skipping pairs already in the DTO's Parameters. For
        /// example, {"Color":["Red","Blue"]} with Color=Red present adds only Blue.
        /// </summary>
        private async Task AddTag(PluginContentDTO contentDTO, Dictionary<string, List<string>> parameters)
        {
            IContent result = _content.FirstOrDefault(c => c.Avaid == contentDTO.Avaid);

            if (result == null)
            {
                return;
            }

            contentDTO.Content = result;
            List<IParameter> actualAddedParameters = new List<IParameter>();

            foreach (KeyValuePair<string, List<string>> item in parameters)
            {
                foreach (string value in item.Value)
                {
                    Parameter param = new Parameter
                    {
                        Content = result,
                        IsGlobal = false,
                        Key = item.Key,
                        Value = value,
                        Namespace = _parameterNamespace
                    };

                    if (!contentDTO.Parameters.Any(x => x.Key == param.Key && x.Value == param.Value))
                    {
                        actualAddedParameters.Add(param);
                    }
                }
            }

            // Nothing is saved after a palette push, which leaves _channel null, or when every
            // pair already existed.
            if (_channel != null && actualAddedParameters.Any())
            {
                await ContentService.AddParametersAsync(_channel, new List<IContent> { result }, actualAddedParameters);
            }
        }

        /// <summary>
        /// Each string becomes one text line in the order received, shown as a short-duration toast
        /// through NotificationService.
        /// </summary>
        private void ShowToastMessage(List<string> textCollection)
        {
            ToastContentBuilder contentBuilder = new ToastContentBuilder();

            foreach (string text in textCollection)
            {
                contentBuilder.AddText(text);
            }

            contentBuilder.SetToastDuration(ToastDuration.Short);

            NotificationService.Show(contentBuilder);
        }

        /// <summary>
        /// Stamps the user and account ids and adds channel and content dimensions unless
        /// SourceMode is "Project Mode" or "Application". It adds a HarvestParentId dimension when
        /// the metadata holds a ParentId entry.
        /// </summary>
        private void Track(PluginContentDTO contentDTO, PluginEventActivity pluginEventActivity)
        {
            pluginEventActivity.UserID = ApplicationContext.LocalCredentials.AvailUserId.ToString();
            pluginEventActivity.AccountID = ApplicationContext.LocalCredentials.AccountId.ToString();

            if (pluginEventActivity.SourceMode != "Project Mode" && pluginEventActivity.SourceMode != "Application")
            {
                pluginEventActivity.SetCustomDimension(Dimension.ChannelId, contentDTO.ChannelId.ToString());
                pluginEventActivity.SetCustomDimension(Dimension.ChannelName, contentDTO.ChannelName);
                pluginEventActivity.SetCustomDimension(Dimension.ContentId, contentDTO.ContentId.ToString());
                pluginEventActivity.SetCustomDimension(Dimension.ContentName, contentDTO.Title);
            }

            if (contentDTO.Metadata != null) // Handle Harvest
            {
                MetadataItem parentRevitId = contentDTO?.Metadata?.FirstOrDefault(x => x.Owner == "365311e3-32da-4d4a-9ff0-16a53cc7ddb3")?.Collection.FirstOrDefault(x => x?.Key == "ParentId");

                if (parentRevitId != null)
                {
                    pluginEventActivity.SetCustomDimension(Dimension.HarvestParentId, parentRevitId.Value);
                }
            }

            AnalyticsService.PluginTrack(pluginEventActivity, pluginEventActivity.IsUserActivity);
        }

        private IEnumerable<System.Security.Claims.Claim> GetPluginClaims()
        {
            // Deferred until serialized, this keeps only claim types listed in PLUGIN_CLAIMS.
            // Clone(null) gives copies whose Subject is null, so the ClaimsIdentity is not
            // serialized with them.
            return ApplicationContext.LocalCredentials.ClaimsIdentity.Claims.Where(x => Constants.PLUGIN_CLAIMS.Contains(x.Type)).Select(x => x.Clone(null));
        }

        #endregion Methods
    }
}
