/*
 * Unit tests that check connector rules without a live service: command message encryption and
 * serialization, parsing of the cloud configuration reply and change detection, OU inclusion and
 * exclusion, log masking, signal worker looping, and event delivery by message type. The
 * configuration tests all start from one stub XML that CloudConfiguration reads from disk, and
 * several vary it with string Replace calls, so those tests depend on the exact tags and values in
 * that file. The logging test attaches an appender to the shared root logger and removes it
 * afterwards, and the worker test runs real threads with timeouts.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using AldaNex.Enterprise.Connector;
using AldaNex.Enterprise.Connector.Logging;
using AldaNex.Enterprise.Connector.Messages;
using AldaNex.Enterprise.Connector.Services;
using AldaNex.Enterprise.Hosting;
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using Xunit;

namespace Security.Tests
{
    public class ConnectorRulesTests
    {
        /// <summary>Reaches the configuration parse the way GetCurrent does, from the stored reply.</summary>
        private class ConfigurationReply : ConnectorConfigurationService
        {
            /// <summary>
            /// The private constructor passes null and is never called; the class exists only so
            /// the static Parse can reach the protected members.
            /// </summary>
            private ConfigurationReply() : base(null) { }

            public static Configuration Parse(string xml)
            {
                // LastResponse is shared static state, so it must be set right before
                // FromLastResponse reads it, and Parse returns whatever that stored reply parses
                // to.
                LastResponse = xml;
                return FromLastResponse("token");
            }
        }

        private static string CloudConfiguration()
        {
            // Climbs five folders from the test output directory to the repository's stubs/cloud
            // folder, so a change in the build output depth breaks every configuration test.
            return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "cloud", "configuration.xml"));
        }

        [Fact]
        public void Command_fields_sent_with_an_iv_are_decrypted_with_the_api_key()
        {
            var connector = new ConnectorConfiguration { ApiKey = "secret-api-key" };
            using (var aes = Aes.Create())
            {
                // The AES key is the one derived from ApiKey, the same key that is handed to
                // Deserialize below, so only the IV is sent in the message.
                aes.Key = connector.ApiEncryptionKey;
                aes.GenerateIV();
                // The count of 10 covers the whole UTF-8 text: "Pässword1" is 9 characters, and
                // 'ä' takes 2 bytes, giving 1 + 2 + 7 = 10.
                var cipher = aes.CreateEncryptor().TransformFinalBlock(Encoding.UTF8.GetBytes("Pässword1"), 0, 10);
                // Fields are "name: value" pairs joined by '|'; the iv field supplies the IV for
                // the pass field, while other carries the same ciphertext but is not decrypted.
                var message = CommandMessage.Deserialize(
                    string.Format("cmd: auth_req|id: 7|pass: {0}|iv: {1}|other: {0}", Convert.ToBase64String(cipher), Convert.ToBase64String(aes.IV)),
                    connector.ApiEncryptionKey);

                Assert.Equal("Pässword1", message.ReadLine("pass"));
                // A field that is not decrypted comes back raw, keeping the space after the colon,
                // while the decrypted pass value has none.
                Assert.Equal(" " + Convert.ToBase64String(cipher), message.ReadLine("other"));
                Assert.Equal(" auth_req", message.ReadCommand());
            }

            var reply = new CommandMessage();
            reply.WriteLine("ping_rsp");
            reply.WriteLine("id", "7");
            reply.WriteResult(AldaNex.Enterprise.Contracts.SecurityOperationResult.Failure);
            reply.WriteReasonCode((int)CommandMessageReasonCode.InvalidRequest);
            // WriteLine with one argument writes the cmd field, Failure is rendered as "failed",
            // InvalidRequest as 1, and the serialized line ends with "\n".
            Assert.Equal("cmd: ping_rsp|id: 7|result: failed|reason: 1\n", reply.Serialize());
        }

        [Fact]
        public void Configuration_reply_is_parsed_including_the_forest_part()
        {
            var config = ConfigurationReply.Parse(CloudConfiguration());

            Assert.Equal("1001", config.Connector.DirectoryId);
            Assert.Equal("2001", config.Connector.Id);
            // The derived key is 32 bytes, the AES-256 key size that the encryption test relies
            // on.
            Assert.Equal(32, config.Connector.ApiEncryptionKey.Length);
            Assert.Contains("OU=Sales,DC=test,DC=aldanex,DC=lan", config.UserSync.TargetUserContainers);
            Assert.True(config.Workers.IsUserSyncEnabled);
            Assert.False(config.IdentityProvider.IsEnabled);
            // IncludeDomains is enumerated through Cast<string>, so it is compared element by
            // element with the expected array.
            Assert.Equal(new[] { "TEST.ALDANEX.LAN" }, config.ForestService.IncludeDomains.Cast<string>());

            // Inserts forcefullsync just before validatessl and publish_ous_disabled just before
            // the closing tag; the asserts show both flags are read without changing the domain
            // list.
            var forced = ConfigurationReply.Parse(CloudConfiguration().Replace("<validatessl>", "<forcefullsync>true</forcefullsync><validatessl>")
                .Replace("</configuration>", "<publish_ous_disabled>true</publish_ous_disabled></configuration>"));
            Assert.True(forced.ForestService.ForceSyncRegardlessOfQUeue);
            Assert.Equal(new[] { "TEST.ALDANEX.LAN" }, forced.ForestService.IncludeDomains.Cast<string>());
            Assert.False(forced.UserSync.PublishUserContainers);
        }

        [Fact]
        public void A_domain_with_OU_publishing_off_sends_no_OU_list()
        {
            var config = new Configuration();
            config.UserSync.PublishUserContainers = false;
            var domain = new ConnectorController(new ForestConnectorController(new Configuration()), config);
            // ConfigService is non-public, so reflection sets it to a service built on the same
            // connector settings as config.
            typeof(ConnectorController).GetProperty("ConfigService", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(domain, new ConnectorConfigurationService(config.Connector));
            domain.SwitchProfile(AldaNex.Enterprise.Models.ConnectorProfile.Production);

            // The test only requires that UpdateContainerList completes without throwing when
            // PublishUserContainers is false.
            Assert.Null(Record.Exception(() => domain.UpdateContainerList()));
        }

        [Fact]
        public void Configuration_changes_set_one_flag_per_changed_section()
        {
            var xml = CloudConfiguration();
            var before = ConfigurationReply.Parse(xml);
            // Two parses of the same XML must compare as None, so GetChanges compares values and
            // not object identity.
            Assert.Equal(ConfigurationChangeFlags.None, before.GetChanges(ConfigurationReply.Parse(xml)));

            var ouChanged = ConfigurationReply.Parse(xml.Replace("<ou>OU=Engineering,DC=test,DC=aldanex,DC=lan</ou>", ""));
            // Removing one target OU element must raise exactly UserSyncConfig and no other
            // section flag.
            Assert.Equal(ConfigurationChangeFlags.UserSyncConfig, before.GetChanges(ouChanged));
        }

        [Fact]
        public void Excluded_OUs_win_over_the_targets_above_them()
        {
            // The excluded OU sits below the Sales target, so the cases that follow check that the
            // exclusion wins for its own subtree only.
            var xml = CloudConfiguration().Replace("</ous>", "</ous><ous_excluded><ou>OU=Contractors,OU=Sales,DC=test,DC=aldanex,DC=lan</ou></ous_excluded>");
            var sync = ConfigurationReply.Parse(xml).UserSync;

            Assert.True(sync.IsValidParentOU("CN=Bob,OU=Sales,DC=test,DC=aldanex,DC=lan"));
            Assert.False(sync.IsValidParentOU("CN=Eve,OU=Contractors,OU=Sales,DC=test,DC=aldanex,DC=lan"));
            // An entry under an OU that is neither a target nor below one is rejected even though
            // nothing excludes it.
            Assert.False(sync.IsValidParentOU("CN=Ann,OU=Other,DC=test,DC=aldanex,DC=lan"));

            var noExclusions = ConfigurationReply.Parse(CloudConfiguration()).UserSync;
            // Without the exclusion the same Contractors entry is valid through its Sales parent.
            Assert.True(noExclusions.IsValidParentOU("CN=Eve,OU=Contractors,OU=Sales,DC=test,DC=aldanex,DC=lan"));
        }

        [Fact]
        public void Logs_mask_the_value_after_each_delimiter_in_every_message()
        {
            // Uses the root logger of the repository that LoggerUtil's assembly logs to, so the
            // memory appender sees the messages of the logger created below.
            var root = ((Hierarchy)LogManager.GetRepository(typeof(LoggerUtil).Assembly)).Root;
            var memory = new MemoryAppender();
            root.AddAppender(memory);
            try
            {
                // The memory appender is added before ReorderAppenders runs, and the assertion
                // expects the messages it captures to be masked already.
                LoggerUtil.ReorderAppenders();
                var log = LogManager.GetLogger(typeof(ConnectorRulesTests));
                log.Error("GET /config?api_key=KEYONE&directory_token=TOKONE&x=1");
                log.Error("GET /config?api_key=KEYTWO&x=1");
                log.Error("POST /register?token=TOKTWO&x=1");

                // Each value after api_key=, directory_token= or token= up to the next '&' becomes
                // [Redacted], while x=1 is kept; filtering on "&x=1" ignores other events that
                // reach the root logger.
                Assert.Equal(new[] { "GET /config?api_key=[Redacted]&directory_token=[Redacted]&x=1", "GET /config?api_key=[Redacted]&x=1", "POST /register?token=[Redacted]&x=1" },
                    memory.GetEvents().Select(e => e.RenderedMessage).Where(m => m.Contains("&x=1")));
            }
            finally
            {
                // Removing the appender in finally keeps it from collecting events of later tests,
                // even after a failed assert.
                root.RemoveAppender(memory);
            }
        }

        /// <summary>
        /// Counts loop runs; Loops is a public field so Interlocked can take it by ref, since
        /// OnLoopAction runs on the worker thread while the test thread reads it.
        /// </summary>
        private class CountingWorker : AbstractSignalWorker
        {
            public int Loops;

            public CountingWorker(EventWaitHandle signal, TimeSpan timeout) : base("counting", signal, timeout, WorkerType.UserProvision) { }

            protected override void OnLoopAction(EventWaitHandle stopHandle)
            {
                Interlocked.Increment(ref Loops);
            }
        }

        [Fact]
        public void Signal_worker_runs_on_its_signal_and_on_its_timeout_and_stops()
        {
            var signal = new AutoResetEvent(false);
            // A one-hour timeout means that any loop seen in this first part came from the signal.
            var worker = new CountingWorker(signal, TimeSpan.FromHours(1));
            worker.Start();
            Thread.Sleep(200);
            // No loop runs on Start alone; the 200 ms sleep gives the worker time to show that.
            Assert.Equal(0, worker.Loops);
            signal.Set();
            SpinWait.SpinUntil(() => worker.Loops == 1, 2000);
            // An AutoResetEvent wakes one wait and resets, so a single Set yields exactly one
            // loop.
            Assert.Equal(1, worker.Loops);
            worker.Stop(2000);
            Assert.Equal(WorkerState.Stopped, worker.Status);

            // With an event that is never set and a 50 ms timeout, reaching two loops within 2 s
            // shows the timeout alone keeps the worker looping.
            var timed = new CountingWorker(new AutoResetEvent(false), TimeSpan.FromMilliseconds(50));
            timed.Start();
            Assert.True(SpinWait.SpinUntil(() => timed.Loops >= 2, 2000));
            timed.Stop(2000);
        }

        private class Listener : IEventListener<ConnectorOperationMessage>
        {
            public int Count;

            public void Handle(ConnectorOperationMessage message)
            {
                Count++;
            }
        }

        [Fact]
        public void Event_aggregator_delivers_only_to_listeners_of_the_message_type()
        {
            var events = new EventAggregator();
            var listener = new Listener();
            events.AddListener(listener);
            // A plain object is accepted as a listener but receives nothing, so the count below
            // rests on the typed listener alone.
            events.AddListener(new object());
            events.SendMessage(new ConnectorOperationMessage());
            events.SendMessage(new DirectoryOperationMessage());
            // Only the ConnectorOperationMessage counts; the DirectoryOperationMessage is not
            // delivered to a listener of another message type.
            Assert.Equal(1, listener.Count);

            events.RemoveListener(listener);
            events.SendMessage(new ConnectorOperationMessage());
            // After RemoveListener the count stays at 1, so removal takes effect for the very next
            // message.
            Assert.Equal(1, listener.Count);
        }
    }
}
