/*
 * Checks the notification service and the plug-in end of the named pipe served by PluginService.
 * Toast tests read the shown toasts back from ToastContentBuilder.ShownToasts. Pipe tests open a
 * PluginClient, which waits for ResendPluginMessage after connecting, then write flat
 * string-valued JSON messages and take the pushed answers by type. Pushes toward the plug-in are
 * driven through IPluginService, and their effects are checked in ServerStore, AnalyticsBackend,
 * the captured log and the host stub. Each test instance sets CadHostStub.Present to true and
 * clears it on Dispose, so a test may turn the host off for itself alone.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using AVAIL.Infrastructure.Events;
using AVAIL.Infrastructure.Interfaces;
using AVAIL.Infrastructure.Models;
using AVAIL.NamedPipe;
using Avail.WebAPI.SDK.Server;
using Common.Logging;
using Common.Logging.Simple;
using Hydrogen.Net.Core.Events;
using Hydrogen.Net.Core.Models;
using Hydrogen.Net.Exceptions;
using Hydrogen.Net.Services;
using Hydrogen.Net.Stubs.Analytics;
using Hydrogen.Net.Stubs.CadHost;
using Microsoft.Toolkit.Uwp.Notifications;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Hydrogen.Net.Tests
{
    /// <summary>
    /// Toasts through the notification service, and the plug-in bridge over the named pipe that the
    /// start's PluginService serves, talked to by a pipe client as the plug-in would.
    /// </summary>
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// The owner under which Harvest files its metadata items.
        /// </summary>
        private const string HARVEST_OWNER = "365311e3-32da-4d4a-9ff0-16a53cc7ddb3";
        /// <summary>
        /// The harvest source the plug-in is expected to handle; items with any other Source value
        /// are expected not to be handled.
        /// </summary>
        private const string HARVEST_SOURCE = "91dae71c-4129-4010-97e1-df6a6f7abab2";

        private readonly IPluginService mPlugin = TestHost.Get<IPluginService>();

        /// <summary>
        /// xUnit builds a new instance for each test and disposes it afterwards, so Present is true
        /// at the start of every test.
        /// </summary>
        public PluginTests()
        {
            CadHostStub.Present = true;
        }

        public void Dispose()
        {
            // Null resets the stub for whatever runs next.
            CadHostStub.Present = null;
        }

        [Fact]
        public void NotificationServiceShowsTheToastsTextsAndDuration()
        {
            var text = "Toast " + Guid.NewGuid();
            var builder = new ToastContentBuilder().AddText(text).AddText("second line").SetToastDuration(ToastDuration.Long);

            TestHost.Get<INotificationService>().Show(builder);

            // ShownToasts holds toasts from every test, so the last one carrying this test's
            // unique text is picked.
            var toast = ToastContentBuilder.ShownToasts.Last(t => t.Texts.Contains(text));
            Assert.Equal(new[] { text, "second line" }, toast.Texts);
            Assert.Equal(ToastDuration.Long, toast.Duration);
        }

        [Fact]
        public void ConnectingPublishesResendAndHandshakeAnswersClaimsAndCredentials()
        {
            using (var client = PluginClient.Connect())
            {
                // Messages are JSON objects with string values, and "type" picks the handler.
                client.Write(new Dictionary<string, string> { { "type", "handshake" } });

                var answer = client.Next("handshake");
                // Nested values arrive as JSON strings and must be parsed a second time.
                var claims = JArray.Parse(answer["Claims"]);
                Assert.Contains(claims, c => (string)c["Type"] == "Email" && (string)c["Value"] == TestHost.EMAIL);
                Assert.Contains(claims, c => (string)c["Type"] == "AvailUserId" && (string)c["Value"] == TestHost.UserId.ToString());
                // Neither the claims nor the credentials below may carry an access or refresh
                // token.
                Assert.DoesNotContain(claims, c => (string)c["Type"] == "AccessToken" || (string)c["Type"] == "RefreshToken");
                var credentials = JObject.Parse(answer["LocalCredentials"]);
                Assert.Equal(TestHost.EMAIL, (string)credentials["Email"]);
                Assert.Equal(TestHost.AccountId, (Guid)credentials["AccountId"]);
                Assert.Null(credentials["AccessToken"]);
                Assert.Null(credentials["RefreshToken"]);
                Assert.Equal("False", answer["Plugin.SeeProjectMode"]);
            }
        }

        [Fact]
        public void NotificationMessageShowsAToastWithTheGivenTexts()
        {
            var text = "From the plug-in " + Guid.NewGuid();
            using (var client = PluginClient.Connect())
            {
                // Content is the toast's lines as a JSON array, serialized into a string.
                client.Write(new Dictionary<string, string> { { "type", "notification" }, { "Content", JsonConvert.SerializeObject(new[] { text, "done" }) } });

                var toast = Wait(() => ToastContentBuilder.ShownToasts.LastOrDefault(t => t.Texts.Contains(text)));
                Assert.Equal(new[] { text, "done" }, toast.Texts);
                // No duration is sent, so the default Short is expected.
                Assert.Equal(ToastDuration.Short, toast.Duration);
            }
        }

        [Fact]
        public void SearchMessagePublishesTheQuery()
        {
            var query = "chairs " + Guid.NewGuid();
            var searched = new BlockingCollection<string>();
            // The BlockingCollection lets TryTake below wait up to 5 s for the event raised from
            // the pipe's thread.
            EventAggregator.GetEvent<SearchEvent>().Subscribe(args => searched.Add(args.Query));
            using (var client = PluginClient.Connect())
            {
                // The query travels as a serialized SearchEventArgs inside the string map.
                client.Write(new Dictionary<string, string> { { "type", "search" }, { "query", JsonConvert.SerializeObject(new SearchEventArgs { Query = query }) } });

                Assert.True(searched.TryTake(out var seen, 5000));
                Assert.Equal(query, seen);
            }
        }

        [Fact]
        public void AnalyticsReachTheBackEndWithUserAccountAndChannelDimensions()
        {
            var channelId = Guid.NewGuid();
            var contentId = Guid.NewGuid();
            var parentId = Guid.NewGuid().ToString();
            // The harvest ParentId in the content's metadata is expected to come back as the
            // HarvestParentId dimension.
            var content = new PluginContentDTO { ChannelId = channelId, ChannelName = "Doors", ContentId = contentId, Title = "Door A",
                Metadata = new List<OwnersMetadata> { Harvest(("ParentId", parentId)) } };
            using (var client = PluginClient.Connect())
            {
                // Both messages are written before either is checked; Wait then polls the
                // analytics records for each label in turn.
                client.Write(Analytics("Inserted " + contentId, "Library", content));
                client.Write(Analytics("Opened " + contentId, "Project Mode", content));

                var inserted = Wait(() => Tracked("Inserted " + contentId));
                Assert.Equal(TestHost.UserId.ToString(), inserted.UserID);
                Assert.Equal(TestHost.AccountId.ToString(), inserted.AccountID);
                Assert.Equal(channelId.ToString(), inserted.CustomDimensions[AVAIL.Infrastructure.Analytics.Enums.Dimension.ChannelId]);
                Assert.Equal("Doors", inserted.CustomDimensions[AVAIL.Infrastructure.Analytics.Enums.Dimension.ChannelName]);
                Assert.Equal(contentId.ToString(), inserted.CustomDimensions[AVAIL.Infrastructure.Analytics.Enums.Dimension.ContentId]);
                Assert.Equal(parentId, inserted.CustomDimensions[AVAIL.Infrastructure.Analytics.Enums.Dimension.HarvestParentId]);

                // In project mode the plug-in's activity carries no channel or content.
                var opened = Wait(() => Tracked("Opened " + contentId));
                Assert.Equal(TestHost.UserId.ToString(), opened.UserID);
                Assert.False(opened.CustomDimensions.ContainsKey(AVAIL.Infrastructure.Analytics.Enums.Dimension.ChannelId));
                // Even with no channel dimensions, the harvest parent is still taken from the
                // content's metadata.
                Assert.Equal(parentId, opened.CustomDimensions[AVAIL.Infrastructure.Analytics.Enums.Dimension.HarvestParentId]);
            }
        }

        [Fact]
        public void SendDragAndDownloadPushTheContentWithItsTagsToTheClient()
        {
            // The channel grants AddTag, plus the Read that ChannelWithItem adds, and the item
            // carries a Material=Oak tag scoped to that channel.
            var (channel, content) = ChannelWithItem("Send", "Model.rfa", "AddTag");
            using (var client = PluginClient.Connect())
            {
                // Cleared so that the host check below sees only what this Send produced.
                CadHostStub.ClearMessages();
                mPlugin.Send(channel, new[] { content }, true).GetAwaiter().GetResult();

                var sent = client.Next("message");
                Assert.Equal(channel.Name, sent["Channel"]);
                Assert.Equal("True", sent["IsAuthor"]);
                // Expected True because the channel grants AddTag.
                Assert.Equal("True", sent["CanAddTag"]);
                var item = JArray.Parse(sent["Content"]).Single();
                Assert.Equal(content.Avaid, (string)item["Avaid"]);
                Assert.Equal(channel.Id, (Guid)item["ChannelId"]);
                // The channel-scoped tag is expected in the pushed content's Parameters.
                Assert.Contains(item["Parameters"], p => (string)p["Key"] == "Material" && (string)p["Value"] == "Oak");
                Assert.Contains(CadHostStub.ReceivedMessages, m => m.Message == "AvailPluginMessage");

                mPlugin.Drag(channel, new[] { content }).GetAwaiter().GetResult();

                var dragged = client.Next("drag");
                Assert.Equal("True", dragged["CanAddTag"]);
                Assert.Contains(JArray.Parse(dragged["Content"]).Single()["Parameters"], p => (string)p["Value"] == "Oak");

                mPlugin.DownloadComplete(content, "/tmp/Model.rfa").GetAwaiter().GetResult();

                var downloaded = client.Next("download");
                Assert.Equal("/tmp/Model.rfa", downloaded["Filepath"]);
                // Here the content comes as a single JSON object, not as an array.
                Assert.Equal(content.Avaid, (string)JObject.Parse(downloaded["Content"])["Avaid"]);
            }
        }

        [Fact]
        public void AddTagsStoresOnlyTheMissingTagsAndOnlyAfterASendWithAChannel()
        {
            var (channel, content) = ChannelWithItem("Tags", "Tagged.rfa", "AddTag");
            using (var client = PluginClient.Connect())
            {
                // This push comes from a palette, not a channel, so tags added to the content it
                // carries are expected to be dropped.
                mPlugin.Send(new Palette { Id = Guid.NewGuid(), Name = "Favourites" }, new[] { content }).GetAwaiter().GetResult();
                var fromPalette = JArray.Parse(client.Next("message")["Content"]).Single().ToString();
                client.Write(AddTags(fromPalette, "Finish", "Matte"));
                // Messages are handled in order: the handshake's answer shows the tags above were handled.
                client.Write(new Dictionary<string, string> { { "type", "handshake" } });
                client.Next("handshake");

                mPlugin.Send(channel, new[] { content }).GetAwaiter().GetResult();
                var fromChannel = JArray.Parse(client.Next("message")["Content"]).Single().ToString();
                // Oak already exists on the item and Pine does not.
                client.Write(AddTags(fromChannel, "Material", "Oak", "Pine"));

                // Polls until Pine appears, then reads all of the item's tags afresh.
                var tags = Wait(() => TagsOf(content.Id).Any(t => t.Value == "Pine") ? TagsOf(content.Id) : null);
                Assert.Single(tags, t => t.Value == "Oak");
                // Oak appears only once, so an existing tag is not stored twice; Pine is stored
                // with no channel.
                Assert.Single(tags, t => t.Key == "Material" && t.Value == "Pine" && t.ChannelId == null);
                // Matte came from the palette push, so it must not have been stored.
                Assert.DoesNotContain(tags, t => t.Value == "Matte");
            }
        }

        [Fact]
        public void MalformedMessageIsLoggedAndIgnored()
        {
            // The cast needs the test setup to have installed the capturing adapter; Clear drops
            // events logged by earlier tests.
            var capture = (CapturingLoggerFactoryAdapter)LogManager.Adapter;
            capture.Clear();
            using (var client = PluginClient.Connect())
            {
                // Truncated JSON, sent raw because Write passes strings through unchanged.
                client.Write("{\"type\": \"search\", \"query\": ");
                client.Write(new Dictionary<string, string> { { "type", "handshake" } });

                // An answer to the handshake that follows the bad message shows the server kept
                // reading the pipe.
                Assert.Equal("handshake", client.Next("handshake")["type"]);
                Assert.Contains(capture.LoggerEvents, e => e.RenderedMessage.StartsWith("Badly formatted message"));
            }
        }

        [Fact]
        public void WithoutTheHostNothingIsSentAndHarvestContentAsksForIt()
        {
            var (channel, content) = ChannelWithItem("No host", "Absent.rfa", "AddTag");
            // Set after ChannelWithItem so that only the calls below see no host; Dispose resets
            // it.
            CadHostStub.Present = false;
            using (var client = PluginClient.Connect())
            {
                Assert.False(mPlugin.CanSend(channel, new[] { content }));
                Assert.False(mPlugin.CanHandleDrag(content));
                mPlugin.Send(channel, new[] { content }).GetAwaiter().GetResult();
                client.Write(new Dictionary<string, string> { { "type", "handshake" } });

                // Next with no type takes the first pushed message, so getting the handshake
                // answer first shows that Send pushed nothing.
                Assert.Equal("handshake", client.Next()["type"]);
                var harvest = Item("Harvested", "https://example.test/harvest", Harvest(("Source", HARVEST_SOURCE)));
                // For a harvested item a missing host is expected to raise PluginException rather
                // than answer false.
                Assert.Throws<PluginException>(() => mPlugin.CanHandleDrag(harvest));
                Assert.Throws<PluginException>(() => mPlugin.CanHandleDoubleClick(harvest));
            }
        }

        [Fact]
        public void DragDoubleClickAndDownloadAreHandledPerFileTypeAndHarvestSource()
        {
            // "RFA" in capitals is accepted, so file types are expected to match without case.
            Assert.True(mPlugin.CanHandleDrag(Item("Family", "/lib/Family.RFA")));
            Assert.True(mPlugin.CanHandleDrag(Item("Rpc", "/lib/Tree.rpc")));
            Assert.False(mPlugin.CanHandleDrag(Item("Text", "/lib/notes.txt")));
            // .rpc is expected to support drag, double-click and download completion, .rfa only
            // drag, and .txt none of them.
            Assert.True(mPlugin.CanHandleDoubleClick(Item("Rpc", "/lib/Tree.rpc")));
            Assert.False(mPlugin.CanHandleDoubleClick(Item("Family", "/lib/Family.rfa")));
            Assert.True(mPlugin.CanHandleDownloadComplete(Item("Rpc", "/lib/Tree.rpc"), "/dl/Tree.RPC"));
            Assert.False(mPlugin.CanHandleDownloadComplete(Item("Family", "/lib/Family.rfa"), "/dl/Family.rfa"));

            var harvest = Item("Harvested", "https://example.test/harvest", Harvest(("Source", HARVEST_SOURCE)));
            var otherSource = Item("Other", "https://example.test/other", Harvest(("Source", Guid.NewGuid().ToString())));
            // Harvested items are judged by their Source value rather than by file type.
            Assert.True(mPlugin.CanHandleDrag(harvest));
            Assert.True(mPlugin.CanHandleDoubleClick(harvest));
            Assert.False(mPlugin.CanHandleDrag(otherSource));
            Assert.False(mPlugin.CanHandleDoubleClick(otherSource));
        }

        private static (IChannel, IContent) ChannelWithItem(string name, string file, params string[] actions)
        {
            // Read is added to whatever actions are given.
            var channelId = TestHost.AddChannel(name + " " + Guid.NewGuid(), actions.Concat(new[] { "Read" }).ToArray());
            var contentId = TestHost.AddContent(name, TestHost.PathOf("plugin", file), channelId);
            // ChannelId scopes the Material tag to this channel.
            ServerStore.Change(d => d.Content.Single(c => c.Id == contentId).Parameters.Add(
                new ParameterRecord { Key = "Material", Value = "Oak", ChannelId = channelId }));
            // Loads the channel and the content back through the services, so tests work on the
            // objects those services build.
            var channel = TestHost.Get<IChannelService>().GetChannelAsync(channelId).GetAwaiter().GetResult();
            var content = TestHost.Get<IContentService>().GetAsync(contentId).GetAwaiter().GetResult();
            return (channel, content);
        }

        private static IContent Item(string title, string location, params OwnersMetadata[] metadata)
        {
            // Built in memory only; nothing is stored on the server.
            return new Content { Id = Guid.NewGuid(), Title = title, Locations = { new Location { Value = location } }, Metadata = metadata.ToList() };
        }

        private static OwnersMetadata Harvest(params (string Key, string Value)[] items)
        {
            return new OwnersMetadata { Owner = HARVEST_OWNER, Collection = items.Select(i => new MetadataItem { Key = i.Key, Value = i.Value }).ToList() };
        }

        private static Dictionary<string, string> Analytics(string label, string sourceMode, PluginContentDTO content)
        {
            // The activity and the content are each serialized into a string because the message
            // map holds only strings.
            var activity = new Hydrogen.Net.Core.Models.Analytics.PluginEventActivity { Category = "Plugin", Action = "Use", Label = label, SourceMode = sourceMode, IsUserActivity = true };
            return new Dictionary<string, string>
            {
                { "type", "analytics2" }, { "pluginActivity", JsonConvert.SerializeObject(activity) }, { "Content", JsonConvert.SerializeObject(content) }
            };
        }

        private static Hydrogen.Net.Core.Models.Analytics.PluginEventActivity Tracked(string label)
        {
            // Only records marked FromPlugin count, and the last one with the label is taken.
            return AnalyticsBackend.Records.Where(r => r.FromPlugin).Select(r => r.Activity)
                .OfType<Hydrogen.Net.Core.Models.Analytics.PluginEventActivity>().LastOrDefault(a => a.Label == label);
        }

        private static Dictionary<string, string> AddTags(string contentJson, string key, params string[] values)
        {
            // Parameters maps one tag key to its values, serialized into a string.
            return new Dictionary<string, string>
            {
                { "type", "addtags" }, { "Content", contentJson }, { "Parameters", JsonConvert.SerializeObject(new Dictionary<string, string[]> { { key, values } }) }
            };
        }

        private static List<ParameterRecord> TagsOf(Guid contentId)
        {
            // ToList copies the tags inside Read, so the caller gets a snapshot.
            return ServerStore.Read(d => d.Content.Single(c => c.Id == contentId).Parameters.ToList());
        }

        private static T Wait<T>(Func<T> found) where T : class
        {
            var watch = Stopwatch.StartNew();
            T result;
            // Polls every 20 ms for at most 5 s; the class constraint lets null mean not found
            // yet.
            while ((result = found()) == null && watch.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(20);
            }
            Assert.NotNull(result);
            return result;
        }

        /// <summary>
        /// The plug-in's end of the pipe: connects, waits until the server saw it (ResendPluginMessage), and collects
        /// what the server pushes.
        /// </summary>
        private sealed class PluginClient : IDisposable
        {
            /// <summary>
            /// Static because ResendPluginMessage names no client, so one handler serves every
            /// client; an AutoResetEvent lets each WaitOne consume a single signal.
            /// </summary>
            private static readonly AutoResetEvent mConnected = new AutoResetEvent(false);
            private static int mSubscribed;

            private readonly NamedPipeClientStream mStream;
            private readonly BlockingCollection<string> mReceived = new BlockingCollection<string>();

            private PluginClient()
            {
                // The name is a fixed prefix plus the session ID, and the server must build the
                // same name for Connect to find it.
                mStream = new NamedPipeClientStream(".", "AvailPluginV2" + Process.GetCurrentProcess().SessionId, PipeDirection.InOut, PipeOptions.Asynchronous);
            }

            public static PluginClient Connect()
            {
                // Exchange returns the old value, so only the first Connect subscribes.
                if (Interlocked.Exchange(ref mSubscribed, 1) == 0)
                {
                    EventAggregator.GetEvent<ResendPluginMessage>().Subscribe(() => mConnected.Set());
                }
                // Reset drops a signal left over from an earlier connection, so the wait below
                // needs a fresh one.
                mConnected.Reset();
                var client = new PluginClient();
                client.mStream.Connect(5000);
                Assert.True(mConnected.WaitOne(5000), "connecting did not publish ResendPluginMessage");
                // Reading starts only after the server has acknowledged the connection.
                new Thread(client.ReadLoop) { IsBackground = true }.Start();
                return client;
            }

            public void Write(object message)
            {
                // Strings are sent unchanged and anything else as JSON, so a test can send
                // malformed text.
                PipeFraming.Write(mStream, message as string ?? JsonConvert.SerializeObject(message));
            }

            /// <summary>
            /// The next pushed message (of the given type, skipping others).
            /// </summary>
            public Dictionary<string, string> Next(string type = null)
            {
                while (true)
                {
                    Assert.True(mReceived.TryTake(out var text, 5000), "nothing received" + (type == null ? "" : " of type " + type));
                    var message = JsonConvert.DeserializeObject<Dictionary<string, string>>(text);
                    // Messages of other types are taken and thrown away, so a test cannot read
                    // them later.
                    if (type == null || message["type"] == type)
                    {
                        return message;
                    }
                }
            }

            public void Dispose()
            {
                mStream.Dispose();
            }

            private void ReadLoop()
            {
                try
                {
                    string text;
                    // The loop ends when Read returns null or throws, for instance once Dispose
                    // has closed the stream; the empty catch lets the thread end quietly.
                    while ((text = PipeFraming.Read(mStream)) != null)
                    {
                        mReceived.Add(text);
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
