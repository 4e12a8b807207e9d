/*
 * Exercises the session, identity and KMS entry points of the CAmazonSDKWrapper facade against a
 * Moto server. Each test builds a wrapper, connects it and calls one or more entry points, then
 * checks the return value together with either what the server now holds or the raw requests that
 * went out. The nested Relay is a loopback TCP proxy that records every request and answers the
 * instance-metadata iam/info path itself. Because its constructor and Dispose rewrite process-wide
 * environment variables and reset SDK state, tests create it only inside a using block. SDK
 * clients built by Client<T> seed data and verify results outside the wrapper.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Amazon;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.Model;
using Amazon.EC2;
using Amazon.EC2.Model;
using Amazon.KeyManagementService;
using Amazon.KeyManagementService.Model;
using Amazon.Runtime;
using Amazon.SecurityToken;
using Amazon.SecurityToken.Model;
using Xunit;

namespace AmazonSDKWrapper.Tests
{
    // J1-J13 (session, identity) and J48-J49 (KMS).
    public class SessionIdentityKmsTests : MotoTest
    {
        /// <summary>
        /// Account number that GetAccountId returns for the testing keys; the relay's iam/info
        /// answer also puts it in the instance profile ARN.
        /// </summary>
        const string Account = "123456789012";
        /// <summary>
        /// A second account used in role ARNs, so that assuming a role shows up as a change of
        /// account in the caller identity.
        /// </summary>
        const string OtherAccount = "111122223333";

        /// <summary>
        /// The application name AmazonSDKWrapperTests is used by every wrapper built here, and the
        /// first test shows that this name becomes the log file name. initialize is asserted so
        /// that a setup failure is reported here and not at the entry point under test.
        /// </summary>
        static CAmazonSDKWrapper Initialized()
        {
            var wrapper = new CAmazonSDKWrapper();
            Assert.True(wrapper.initialize("tests", "AmazonSDKWrapperTests", 1));
            return wrapper;
        }

        // Connected as the host does it after SetWebProxy(relay).
        static CAmazonSDKWrapper ConnectedThrough(Relay relay, string accessKey = "testing", string secretKey = "testing")
        {
            var wrapper = Initialized();
            // Host and port go as separate arguments, with an empty user and password; the
            // host-string forms of SetWebProxy are covered by their own test.
            wrapper.SetWebProxy(relay.Host, "", "", relay.Port);
            // The wrapper's last error is the assert message, so a refused connection shows the
            // wrapper's own reason.
            Assert.True(wrapper.Connect(Region, accessKey, secretKey), wrapper.GetLastErrorString());
            return wrapper;
        }

        /// <summary>
        /// Puts the name and value before the body for the single-setting case; WithSettings takes
        /// the body first, then the pair.
        /// </summary>
        static void WithSetting(string name, string value, Action body) => WithSettings(body, name, value);

        /// <summary>
        /// Builds any SDK client whose constructor takes (AWSCredentials, ClientConfig), pinned to
        /// us-east-1 and using the testing keys unless credentials are given. No ServiceURL is set
        /// here, so the client goes wherever the SDK's configured endpoint points, which a live
        /// Relay may have rewritten. Activator resolves the constructor at run time, so a type
        /// without that constructor fails only when this is called.
        /// </summary>
        static T Client<T>(ClientConfig config, AWSCredentials credentials = null)
        {
            config.RegionEndpoint = RegionEndpoint.USEast1;
            return (T)Activator.CreateInstance(typeof(T), credentials ?? new BasicAWSCredentials("testing", "testing"), config);
        }

        // Relays each connection to the stand-in and keeps what was sent. While it lives it is the instance metadata endpoint
        // (answering iam/info, which the SDK's instance-role credentials ask for and the stand-in lacks), and the endpoint
        // setting names a host that is not loopback (never proxied), so that clients given it as proxy send through it.
        sealed class Relay : IDisposable
        {
            /// <summary>
            /// Port 0 lets the OS choose a free port; Port reads the chosen one back from
            /// LocalEndpoint after Start.
            /// </summary>
            readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);
            /// <summary>
            /// Receives the first read of each connection from Serve and every later request chunk
            /// from Pump. Responses are never added. It is locked because these callbacks run
            /// concurrently on pool threads.
            /// </summary>
            readonly StringBuilder m_sent = new StringBuilder();

            /// <summary>
            /// The order matters. Start comes before Accept and before Port is read, and Configure
            /// runs last, so the SDK is pointed at the relay only once it is listening. The
            /// endpoint gets a non-loopback host name on Moto's port, so a client with the relay as
            /// proxy routes through it, while the metadata endpoint is the relay itself.
            /// </summary>
            public Relay()
            {
                m_listener.Start();
                Accept();
                Configure("http://stand-in:" + new Uri(Moto.Url).Port, "http://" + Host + ":" + Port);
            }
            public readonly string Host = IPAddress.Loopback.ToString();
            public int Port { get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; } }
            /// <summary>
            /// Unescaped so that tests can match form parameters such as RoleArn=arn:aws:iam::...
            /// without percent-encoding; the snapshot is taken under the writers' lock.
            /// </summary>
            public string Sent { get { lock (m_sent) return Uri.UnescapeDataString(m_sent.ToString()); } }
            /// <summary>
            /// Points both settings back at Moto before stopping. Stop makes the pending
            /// AcceptTcpClientAsync throw, which ends the Accept loop.
            /// </summary>
            public void Dispose() { Configure(Moto.Url, Moto.Url); m_listener.Stop(); }

            /// <summary>
            /// Sets both variables for the whole process, so every SDK client built while a Relay
            /// lives is affected, not only the wrapper under test.
            /// </summary>
            static void Configure(string endpoint, string metadata)
            {
                Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL", endpoint);
                Environment.SetEnvironmentVariable("AWS_EC2_METADATA_SERVICE_ENDPOINT", metadata);
                Amazon.Runtime.Internal.FallbackInternalConfigurationFactory.Reset();   // the SDK reads both once
                // A private static reset on InstanceProfileAWSCredentials, invoked by reflection
                // so that the next instance-role lookup uses the new metadata endpoint. If the SDK
                // lacked this method, GetMethod would return null and Invoke would throw.
                typeof(InstanceProfileAWSCredentials).GetMethod("ResetServiceEndpoint", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            }

            async void Accept()
            {
                while (true)
                {
                    // Serve is not awaited, so each connection is handled while the loop waits for
                    // the next. Any exception, including the one raised by Stop, ends the loop.
                    try { Serve(await m_listener.AcceptTcpClientAsync()); }
                    catch (Exception) { return; }
                }
            }

            /// <summary>
            /// Only the first read is inspected. If it is the iam/info GET, it is answered here;
            /// otherwise a fresh connection to Moto is opened, the bytes already read are replayed
            /// to it, and two Pumps copy the rest in each direction.
            /// </summary>
            async void Serve(TcpClient client)
            {
                try
                {
                    var buffer = new byte[65536];
                    int n = await client.GetStream().ReadAsync(buffer, 0, buffer.Length);
                    string head = Encoding.UTF8.GetString(buffer, 0, n);
                    lock (m_sent) m_sent.Append(head);
                    if (head.StartsWith("GET /latest/meta-data/iam/info "))
                    {
                        // Minimal successful iam/info body, whose instance profile ARN lies in
                        // Account.
                        string info = "{\"Code\":\"Success\",\"InstanceProfileArn\":\"arn:aws:iam::" + Account + ":instance-profile/default-role\"}";
                        // Content-Length uses the character count, which equals the byte count
                        // here because the body is ASCII.
                        byte[] answer = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nConnection: close\r\nContent-Length: " + info.Length + "\r\n\r\n" + info);
                        await client.GetStream().WriteAsync(answer, 0, answer.Length);
                        client.Close();
                        return;
                    }
                    // The target comes from Moto.Url, not from the request line, so the
                    // non-loopback endpoint name in the request never has to resolve.
                    var moto = new Uri(Moto.Url);
                    var server = new TcpClient();
                    await server.ConnectAsync(moto.Host, moto.Port);
                    await server.GetStream().WriteAsync(buffer, 0, n);
                    // Neither Pump is awaited. They run side by side, and whichever source ends
                    // first closes both sockets.
                    Pump(client, server, true);
                    Pump(server, client, false);
                }
                catch (Exception) { client.Close(); }
            }

            // One request per connection: the answer tells the client not to keep the connection to the proxy.
            async void Pump(TcpClient from, TcpClient to, bool request)
            {
                var buffer = new byte[65536];
                try
                {
                    int n;
                    // first is true only for the first chunk read in this Pump; on the response
                    // side, that chunk holds the status line.
                    for (bool first = true; (n = await from.GetStream().ReadAsync(buffer, 0, buffer.Length)) > 0; first = false)
                    {
                        // Copies exactly n bytes so that the header splice below works on an array
                        // of the right length.
                        byte[] data = buffer.Take(n).ToArray();
                        if (request)
                            lock (m_sent) m_sent.Append(Encoding.UTF8.GetString(data));
                        else if (first)
                        {
                            // Index just past the first LF, at the end of the status line. For
                            // "HTTP/1.1 200 OK\r\n" the LF is at 16, so eol is 17 and the new
                            // header follows the status line. With no LF in the chunk, IndexOf
                            // gives -1 and eol 0, so the header would go in front.
                            int eol = Array.IndexOf(data, (byte)'\n') + 1;
                            data = data.Take(eol).Concat(Encoding.ASCII.GetBytes("Proxy-Connection: close\r\n")).Concat(data.Skip(eol)).ToArray();
                        }
                        await to.GetStream().WriteAsync(data, 0, data.Length);
                    }
                }
                catch (Exception) { }
                // Closing both ends also ends the other Pump's pending read, with zero bytes or an
                // exception.
                from.Close();
                to.Close();
            }
        }

        [Fact]
        public void Initialize_LogsToTheSettingsFolder_AndFailsOnAMissingOne()
        {
            // A unique folder per run, so J1App.log holds only this run's lines.
            string folder = Path.Combine(Path.GetTempPath(), "j1-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var wrapper = new CAmazonSDKWrapper();
            // The folder chosen during initialize must stay in use for Connect, which runs after
            // the setting is restored.
            WithSetting("sAmazonLogFolder", folder, () => Assert.True(wrapper.initialize("inst7", "J1App", 42)));
            Assert.True(wrapper.Connect(Region, "testing", "testing"), wrapper.GetLastErrorString());
            string log = File.ReadAllText(Path.Combine(folder, "J1App.log"));
            // The region message shows that the connect step, not only initialize, wrote to the
            // chosen folder.
            Assert.Contains("initialized with region name us-east-1", log);

            var broken = new CAmazonSDKWrapper();
            // A folder that does not exist makes initialize return false instead of creating it,
            // and the error names the path.
            WithSetting("sAmazonLogFolder", Path.Combine(folder, "missing"), () => Assert.False(broken.initialize("inst7", "J1App", 42)));
            Assert.Contains("missing", broken.GetLastErrorString());
        }

        [Fact]
        public void SetWebProxy_SendsTheCallsThroughTheProxy_GivenAsHostAndPortOrAsHostColonPort()
        {
            using (var relay = new Relay())
            {
                // Host and port given separately; the GetCallerIdentity action must then appear
                // among the relay's recorded requests.
                var byArgument = ConnectedThrough(relay);
                string account = "";
                Assert.True(byArgument.GetAccountId(ref account), byArgument.GetLastErrorString());
                Assert.Contains("Action=GetCallerIdentity", relay.Sent);

                var byHostString = Initialized();
                // Host and port given together as host:port in the first argument, with port 0.
                byHostString.SetWebProxy(relay.Host + ":" + relay.Port, "", "", 0);
                Assert.True(byHostString.Connect(Region, "testing", "testing"), byHostString.GetLastErrorString());
                string canonicalId = "";
                Assert.True(byHostString.GetCanonicalId(ref canonicalId), byHostString.GetLastErrorString());
                // An absolute URL in the request line is the form a client uses only toward an
                // HTTP proxy, so GetCanonicalId went through the relay to the configured endpoint.
                Assert.Contains("GET http://stand-in:" + new Uri(Moto.Url).Port + "/ HTTP/1.1", relay.Sent);

                var byUrl = Initialized();   // the host string with a scheme before it
                byUrl.SetWebProxy("http://" + relay.Host + ":" + relay.Port, "", "", 0);
                Assert.True(byUrl.Connect(Region, "testing", "testing"), byUrl.GetLastErrorString());
                Assert.True(byUrl.GetAccountId(ref account), byUrl.GetLastErrorString());   // the stand-in is reached only through the relay
            }
        }

        [Fact]
        public void Connect_WithKeys_WithTheInstanceRole_AndWithARoleArn()
        {
            var byKeys = Connected();
            string account = "";
            Assert.True(byKeys.GetAccountId(ref account), byKeys.GetLastErrorString());
            Assert.Equal(Account, account);
            Assert.True(byKeys.Disconnect());

            using (var relay = new Relay())
            {
                // Empty keys select the instance role, which resolves through the relay's iam/info
                // answer.
                var byInstanceRole = ConnectedThrough(relay, "", "");
                Assert.True(byInstanceRole.GetAccountId(ref account), byInstanceRole.GetLastErrorString());
                // Requests signed with the instance role carry this access key in their Credential
                // field.
                Assert.Contains("Credential=test-key/", relay.Sent);   // the stand-in's instance-role key

                string roleArn = "arn:aws:iam::" + OtherAccount + ":role/backup";
                // A role ARN in the access-key slot with an empty secret makes the wrapper assume
                // that role, so the account becomes OtherAccount.
                var byRoleArn = ConnectedThrough(relay, roleArn, "");
                Assert.True(byRoleArn.GetAccountId(ref account), byRoleArn.GetLastErrorString());
                Assert.Equal(OtherAccount, account);
                // The wrapper uses the session name CV_VSA on this path; the trailing & shows that
                // more parameters follow it.
                Assert.Contains("RoleArn=" + roleArn + "&RoleSessionName=CV_VSA&", relay.Sent);
            }
        }

        [Fact]
        public void Connect_FailsOnAnInvalidRegionSetting_AndOnEmptyKeysWithoutInstanceMetadata()
        {
            var wrapper = Initialized();
            // The AmazonRegion setting takes precedence over the region argument, so an invalid
            // setting fails the connect although Region is valid.
            WithSetting("AmazonRegion", "mars-1", () => Assert.False(wrapper.Connect(Region, "testing", "testing")));
            Assert.Contains("Region [mars-1] is not valid", wrapper.GetLastErrorString());

            wrapper = Initialized();
            // A zero metadata timeout leaves no time to reach instance metadata, so empty keys
            // cannot fall back to the instance role.
            WithSetting("nAmazonInstanceMetadataTimeOut", "0", () => Assert.False(wrapper.Connect(Region, "", "")));
            Assert.StartsWith("IAM role authentication type is supported only for VSA proxy in AWS", wrapper.GetLastErrorString());
        }

        [Fact]
        public void Connect_TakesTheRegionOfTheSettingOverTheList_AndAllRegionsForDefault()
        {
            // The setting eu-west-1 overrides the argument cn-north-1, so the partition is aws,
            // not aws-cn.
            WithSetting("AmazonRegion", "eu-west-1", () =>
            {
                var setting = Initialized();
                Assert.True(setting.Connect("cn-north-1", "testing", "testing"), setting.GetLastErrorString());
                Assert.Equal("aws", setting.GetAwsArnPartition());
            });
            // null removes the setting so the argument applies. default connects every region,
            // which lets eu-west-1 become the default afterwards.
            WithSetting("AmazonRegion", null, () =>
            {
                var all = Initialized();
                Assert.True(all.Connect("default", "testing", "testing"), all.GetLastErrorString());
                Assert.True(all.OverrideDefaultEC2Region("eu-west-1"));
            });
        }

        [Fact]
        public void ConnectCloudService_ConnectsEachDatabaseService_AndRefusesAnUnknownOne()
        {
            // Two tables are seeded directly, so the DynamoDB listing has a known count of 2.
            var dynamo = Client<AmazonDynamoDBClient>(new AmazonDynamoDBConfig());
            foreach (string table in new[] { "orders", "users" })
                dynamo.CreateTable(new CreateTableRequest
                {
                    TableName = table, BillingMode = BillingMode.PAY_PER_REQUEST,
                    AttributeDefinitions = new List<AttributeDefinition> { new AttributeDefinition("id", ScalarAttributeType.S) },
                    KeySchema = new List<KeySchemaElement> { new KeySchemaElement("id", Amazon.DynamoDBv2.KeyType.HASH) }
                });

            // As the asserts show, service numbers 1 to 4 are RDS, DynamoDB, DocumentDB and
            // Redshift. A fresh wrapper each round keeps one service's clients out of the next
            // round.
            for (int service = 1; service <= 4; service++)
            {
                var wrapper = Initialized();
                Assert.True(wrapper.ConnectCloudService(Region, "testing", "testing", service), wrapper.GetLastErrorString());
                // only the chosen service has clients, so only it refuses a region that was not connected
                Assert.Equal(service != 1, wrapper.OverrideDefaultRDSRegion("eu-west-1"));
                Assert.Equal(service != 2, wrapper.OverrideDefaultDynamoRegion("eu-west-1"));
                Assert.Equal(service != 3, wrapper.OverrideDefaultDocDBRegion("eu-west-1"));
                Assert.Equal(service != 4, wrapper.OverrideDefaultRedshiftRegion("eu-west-1"));
                // Each Refresh call returns the number of items it found for its service.
                int count = service == 1 ? wrapper.RefreshDBInstanceInfoList(0, 0, "", "", "", new SDBInstanceFilterLib())
                          : service == 2 ? wrapper.RefreshDynamoTableInfoList(0, 0)
                          : service == 3 ? wrapper.RefreshDocDBClusterInfoList(0, 0)
                          : wrapper.RefreshRedshiftClusterInfoList(0, 0);
                // Only DynamoDB has items, the two seeded tables. The message carries the service,
                // the count and the error for diagnosis.
                Assert.True(count == (service == 2 ? 2 : 0), service + ": " + count + " " + wrapper.GetLastErrorString());
            }

            var unknown = Initialized();
            // 5 is outside the known services, so the connect fails and the error names the
            // number.
            Assert.False(unknown.ConnectCloudService(Region, "testing", "testing", 5));
            Assert.Contains("Cloud service [5]", unknown.GetLastErrorString());
        }

        [Fact]
        public void OverrideRegion_SwitchesTheDefaultOnlyToAConnectedRegion()
        {
            WithSetting("AmazonRegion", null, () =>
            {
                var wrapper = Initialized();
                // mars-1 is skipped as invalid, spaces around names are accepted, and cn-north-1,
                // the first valid name, becomes the default, so the partition is aws-cn.
                Assert.True(wrapper.Connect("mars-1, cn-north-1,us-east-1", "testing", "testing"), wrapper.GetLastErrorString());
                Assert.Equal("aws-cn", wrapper.GetAwsArnPartition());   // the first valid name is the default
                Assert.True(wrapper.OverrideDefaultEC2Region("us-east-1"));
                Assert.Equal("aws", wrapper.GetAwsArnPartition());
                // eu-west-1 was not in the list, so the override fails and the default stays
                // us-east-1.
                Assert.False(wrapper.OverrideDefaultEC2Region("eu-west-1"));
                Assert.Equal("aws", wrapper.GetAwsArnPartition());
                // overrideRegionName moves the same default that GetAwsArnPartition reports.
                Assert.True(wrapper.overrideRegionName("cn-north-1"));
                Assert.Equal("aws-cn", wrapper.GetAwsArnPartition());
                // S3 follows the same rule: a listed region is accepted and any other refused.
                Assert.True(wrapper.OverrideDefaultS3Region("us-east-1"));
                Assert.False(wrapper.OverrideDefaultS3Region("eu-west-1"));
            });
        }

        [Fact]
        public void GetLocalInstanceIdAndRegion_WorkBeforeAnyConnection_AndFailWithoutInstanceMetadata()
        {
            // the host may call them first: no connection has set the logger yet
            typeof(AmazonConnection).GetField("m_logger", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            string id = "", region = "";
            Assert.True(CAmazonSDKWrapper.GetLocalInstanceId(ref id));
            Assert.True(CAmazonSDKWrapper.GetLocalInstanceRegion(ref region));
            Assert.Equal("i-fake", id);
            // i-fake and us-east-1 are the instance id and region that instance metadata returns
            // in this setup.
            Assert.Equal("us-east-1", region);

            // A zero timeout makes both lookups fail instead of waiting for metadata.
            WithSetting("nAmazonInstanceMetadataTimeOut", "0", () =>
            {
                Assert.False(CAmazonSDKWrapper.GetLocalInstanceId(ref id));
                Assert.False(CAmazonSDKWrapper.GetLocalInstanceRegion(ref region));
            });
        }

        [Fact]
        public void GetRegionFromZone_FindsTheRegionOfEachConnectedZone()
        {
            var wrapper = Connected();
            string region;
            // us-east-1a resolves to the connected us-east-1. eu-west-1a belongs to an unconnected
            // region, so the call returns false with an empty out value.
            Assert.True(wrapper.GetRegionFromZone("us-east-1a", out region));
            Assert.Equal("us-east-1", region);
            Assert.False(wrapper.GetRegionFromZone("eu-west-1a", out region));
            Assert.Equal("", region);
            Assert.Equal("aws", wrapper.GetAwsArnPartition());
        }

        [Fact]
        public void AccountCanonicalAndUser_AreThoseOfTheAccount()
        {
            // Creates two IAM users under /backup/ through the Python helper, which prints one
            // UserId per line in creation order.
            string ids = Boto("iam = c('iam')\nfor u in ['alice', 'bob']: print(iam.create_user(UserName=u, Path='/backup/')['User']['UserId'])");
            var wrapper = Connected();
            string account = "", canonicalId = "";
            Assert.True(wrapper.GetAccountId(ref account), wrapper.GetLastErrorString());
            Assert.Equal(Account, account);
            Assert.True(wrapper.GetCanonicalId(ref canonicalId), wrapper.GetLastErrorString());
            Assert.Equal("bcaf1ffd86f41161ca5fb16fd081034f", canonicalId);   // the stand-in's owner

            var user = new SUserInfoLib();
            // Looked up by name, the second user's id must match the second printed line.
            Assert.True(wrapper.GetUserInfo(ref user, "bob"), wrapper.GetLastErrorString());
            Assert.Equal("bob", user.userName);
            Assert.Equal(ids.Split('\n')[1].Trim(), user.userId);
            Assert.Equal("/backup/", user.path);
            // Without a name, the wrapper describes the user that owns the calling keys.
            Assert.True(wrapper.GetUserInfo(ref user), wrapper.GetLastErrorString());
            Assert.Equal("default_user", user.userName);   // the stand-in's user of the calling keys

            // An unknown user name fails with IAM's NoSuchEntity code in the error.
            Assert.False(wrapper.GetUserInfo(ref user, "carol"));
            Assert.Contains("NoSuchEntity", wrapper.GetLastErrorString());
        }

        [Fact]
        public void CheckPermissions_AsksIamAboutEachActionForTheCaller()
        {
            var wrapper = Connected();
            bool allowed = false;
            // SimulatePrincipalPolicy is not in the stand-in: the call fails, after the request went out
            string sent = string.Join("\n", Recorded(() => Assert.False(wrapper.CheckPermissions(new List<string> { "ec2:DescribeInstances", "s3:ListBucket" }, ref allowed))));
            Assert.NotEmpty(wrapper.GetLastErrorString());
            Assert.Contains("Action=SimulatePrincipalPolicy", sent);
            // The policy source is the caller's own ARN, in the sts form that the caller identity
            // reports.
            Assert.Contains("PolicySourceArn=arn:aws:sts::" + Account + ":user/moto", sent);
            // Actions are sent in list order as numbered members, starting at 1.
            Assert.Contains("ActionNames.member.1=ec2:DescribeInstances&ActionNames.member.2=s3:ListBucket", sent);
        }

        [Fact]
        public void GetDecodedAuthorizationMessage_SendsTheMessageToSts()
        {
            var wrapper = Connected();
            string decoded = null;
            // DecodeAuthorizationMessage is not in the stand-in: the call fails, after the request went out
            var sent = Recorded(() => Assert.False(wrapper.GetDecodedAuthorizationMessage("encoded-4711", out decoded)));
            // On failure the out value is set to empty, not left null.
            Assert.Equal("", decoded);
            Assert.NotEmpty(wrapper.GetLastErrorString());
            Assert.Contains(sent, r => r.Contains("Action=DecodeAuthorizationMessage") && r.Contains("EncodedMessage=encoded-4711"));
        }

        [Fact]
        public void GenerateAssumeRoleSessionCredentials_GivesKeysOfTheRole_WithTheExternalIdSetting()
        {
            string key = "", secret = "", token = "";
            using (var relay = new Relay())
            {
                var wrapper = ConnectedThrough(relay);
                // The external id setting is needed only during the call, so it is set just around
                // it.
                WithSetting("sAmazonAssumeRoleExternalId", "ext-42", () =>
                    Assert.True(wrapper.GenerateAssumeRoleSessionCredentials("arn:aws:iam::" + OtherAccount + ":role/reader", out key, out secret, out token), wrapper.GetLastErrorString()));
                // The session name here is CV_VSA_DirectRead, not the CV_VSA used by Connect with
                // a role ARN. The assert expects ExternalId, RoleArn and RoleSessionName adjacent
                // in this order.
                Assert.Contains("ExternalId=ext-42&RoleArn=arn:aws:iam::" + OtherAccount + ":role/reader&RoleSessionName=CV_VSA_DirectRead", relay.Sent);
                Assert.Contains("Credential=test-key/", relay.Sent);   // signed with the instance role
            }
            // The returned session keys are checked with a plain STS client, which must see itself
            // as the assumed reader role in OtherAccount.
            var sts = Client<AmazonSecurityTokenServiceClient>(new AmazonSecurityTokenServiceConfig(), new SessionAWSCredentials(key, secret, token));
            Assert.Equal("arn:aws:sts::" + OtherAccount + ":assumed-role/reader/CV_VSA_DirectRead", sts.GetCallerIdentity(new GetCallerIdentityRequest()).Arn);

            var withoutRole = Connected();   // without the relay, this machine's instance role gives no credentials (no iam/info)
            Assert.False(withoutRole.GenerateAssumeRoleSessionCredentials("arn:aws:iam::" + OtherAccount + ":role/reader", out key, out secret, out token));
            Assert.Contains("credentials", withoutRole.GetLastErrorString());
        }

        [Fact]
        public void GetRoleInfoForRegion_ListsTheInstanceProfiles()
        {
            // Creates two instance profiles through the Python helper; the printed ids follow
            // creation order, so line order matches them to names.
            string ids = Boto("iam = c('iam')\nfor n in ['backup-a', 'backup-b']: print(iam.create_instance_profile(InstanceProfileName=n)['InstanceProfile']['InstanceProfileId'])");
            var wrapper = Connected();
            var roles = new List<SRoleInfoLib>();
            Assert.True(wrapper.GetRoleInfoForRegion(Region, ref roles, 0, 0), wrapper.GetLastErrorString());
            string[] id = ids.Split('\n').Select(s => s.Trim()).ToArray();
            // Sorted by name because the listing order is not fixed; each item is compared as its
            // id and name together.
            Assert.Equal(new[] { id[0] + " backup-a", id[1] + " backup-b" }, roles.OrderBy(r => r.strName).Select(r => r.strId + " " + r.strName));

            Assert.False(wrapper.GetRoleInfoForRegion("eu-west-1", ref roles, 0, 0));   // not connected
            Assert.NotEmpty(wrapper.GetLastErrorString());

            // roles come in pages of 100
            Boto("iam = c('iam')\nfor i in range(101): iam.create_role(RoleName='role-%d' % i, AssumeRolePolicyDocument='{}')");
            // The IAM client is called directly, because the facade path is covered above. A count
            // of 101 shows that the listing went past the first page.
            var iam = new AmazonSDKWrapperIMClient(new BasicAWSCredentials("testing", "testing"), new List<RegionEndpoint> { RegionEndpoint.USEast1 });
            Assert.True(iam.connect());
            Assert.Equal(101, iam.DescribeRoles(Region).Count);
        }

        /// <summary>
        /// Creates a KMS key under an alias and returns its ARN. The key is symmetric by default,
        /// or asymmetric when spec is given, in which case the usage must be SIGN_VERIFY.
        /// </summary>
        static string CreateKey(AmazonKeyManagementServiceClient kms, string alias, KeySpec spec = null)
        {
            var request = new CreateKeyRequest();
            if (spec != null) { request.KeySpec = spec; request.KeyUsage = KeyUsageType.SIGN_VERIFY; }
            KeyMetadata key = kms.CreateKey(request).KeyMetadata;
            kms.CreateAlias(new CreateAliasRequest { AliasName = alias, TargetKeyId = key.KeyId });
            return key.Arn;
        }

        [Fact]
        public void EncryptionKeys_AreDescribedAndListed_SymmetricCustomerKeysAndTheDefaultEbsKeyOnly()
        {
            var kms = Client<AmazonKeyManagementServiceClient>(new AmazonKeyManagementServiceConfig());
            string arnA = CreateKey(kms, "alias/backup-a"), arnB = CreateKey(kms, "alias/backup-b");
            // An RSA signing key that the wrapper's list must leave out.
            CreateKey(kms, "alias/signing", KeySpec.RSA_2048);
            // Resolving the aws/ebs alias gives the ARN of the default EBS key to expect in the
            // list.
            string ebsArn = kms.DescribeKey(new DescribeKeyRequest { KeyId = "alias/aws/ebs" }).KeyMetadata.Arn;
            var wrapper = Connected();

            string arn = "", state = "";
            // Starts true, so the assert below proves the call cleared it.
            bool notFound = true;
            Assert.True(wrapper.DescribeEncryptionKey(Region, "alias/backup-b", ref arn, ref notFound, ref state), wrapper.GetLastErrorString());
            Assert.Equal(arnB, arn);
            Assert.Equal("Enabled", state);
            Assert.False(notFound);

            var keys = new List<SVolumeEncryptionKeyInfoLib>();
            Assert.True(wrapper.GetVolumeEncryptionKeyList(Region, ref keys), wrapper.GetLastErrorString());
            // Each entry reads name, ARN, state and default flag. The ordinal sort puts
            // alias/aws/ebs first, and only that key is flagged default.
            Assert.Equal(new[] { "alias/aws/ebs " + ebsArn + " Enabled True", "alias/backup-a " + arnA + " Enabled False", "alias/backup-b " + arnB + " Enabled False" },
                keys.Select(k => k.strKeyName + " " + k.strKeyArn + " " + k.state + " " + k.isDefaultKey).OrderBy(s => s, StringComparer.Ordinal));

            // An unknown alias fails with notFound set and NotFound in the error.
            Assert.False(wrapper.DescribeEncryptionKey(Region, "alias/none", ref arn, ref notFound, ref state));
            Assert.True(notFound);
            Assert.Contains("NotFound", wrapper.GetLastErrorString());
        }

        [Fact]
        public void DefaultEncryption_IsTheDefaultEbsKey_ForKeysAndVolumes()
        {
            var kms = Client<AmazonKeyManagementServiceClient>(new AmazonKeyManagementServiceConfig());
            string customArn = CreateKey(kms, "alias/custom");
            string ebsId = kms.DescribeKey(new DescribeKeyRequest { KeyId = "alias/aws/ebs" }).KeyMetadata.KeyId;
            var ec2 = Client<AmazonEC2Client>(new AmazonEC2Config());
            // Every volume built here is encrypted. A null KmsKeyId leaves the choice to EC2's
            // default key, and an ARN uses that key.
            Func<string, string> volume = key => ec2.CreateVolume(new CreateVolumeRequest { AvailabilityZone = "us-east-1a", Size = 1, Encrypted = true, KmsKeyId = key }).Volume.VolumeId;
            string byDefault = volume(null), byCustom = volume(customArn);
            // An unencrypted volume, which must not count as default-encrypted.
            string plain = ec2.CreateVolume(new CreateVolumeRequest { AvailabilityZone = "us-east-1a", Size = 1 }).Volume.VolumeId;
            var wrapper = Connected();

            // The default key is recognised by its key id; the custom key, given by ARN, is not
            // the default.
            Assert.True(wrapper.IsDefaultEncryptKey(ebsId, Region));
            Assert.False(wrapper.IsDefaultEncryptKey(customArn, Region));
            Assert.True(wrapper.IsVolumeDefaultEncrypted(byDefault, Region), wrapper.GetLastErrorString());
            Assert.False(wrapper.IsVolumeDefaultEncrypted(byCustom, Region));
            Assert.False(wrapper.IsVolumeDefaultEncrypted(plain, Region));
            // None of the three checks set an error, so a plain or custom-key volume yields false
            // without a failure.
            Assert.Equal("", wrapper.GetLastErrorString());
            // An id with the snap- prefix is looked up as a snapshot, as the
            // InvalidSnapshot.NotFound error shows, and no such snapshot exists.
            Assert.False(wrapper.IsVolumeDefaultEncrypted("snap-0123456789abcdef0", Region));
            Assert.Contains("InvalidSnapshot.NotFound", wrapper.GetLastErrorString());
        }

        [Fact]
        public void CreateEncryptionKeyAndGrant_MakeTheAliasedKey_AndOneGrantPerPrincipal()
        {
            var wrapper = Connected();
            string arn = "";
            // The alias must begin with alias/, as the last check of this test shows.
            Assert.True(wrapper.CreateEncryptionKey(Region, "alias/backup-new", ref arn), wrapper.GetLastErrorString());
            var kms = Client<AmazonKeyManagementServiceClient>(new AmazonKeyManagementServiceConfig());
            Assert.Equal(arn, kms.DescribeKey(new DescribeKeyRequest { KeyId = "alias/backup-new" }).KeyMetadata.Arn);

            string first = "arn:aws:iam::" + OtherAccount + ":root", second = "arn:aws:iam::" + OtherAccount + ":role/restore";
            // first is granted twice, and the repeat must still succeed without adding a grant.
            foreach (string principal in new[] { first, second, first })
                Assert.True(wrapper.CreateEncryptionKeyGrant(Region, arn, principal), wrapper.GetLastErrorString());
            var grants = kms.ListGrants(new ListGrantsRequest { KeyId = arn }).Grants;
            // Ordering by length puts the account root principal before the longer role ARN.
            Assert.Equal(new[] { first, second }, grants.Select(g => g.GranteePrincipal).OrderBy(p => p.Length));
            // Each grant allows exactly these four operations, compared sorted.
            Assert.All(grants, g => Assert.Equal(new[] { "Decrypt", "Encrypt", "ReEncryptFrom", "ReEncryptTo" }, g.Operations.OrderBy(o => o)));

            Assert.False(wrapper.CreateEncryptionKey(Region, "backup-plain", ref arn));   // KMS aliases start with alias/
            Assert.Contains("ValidationException", wrapper.GetLastErrorString());
        }
    }
}
