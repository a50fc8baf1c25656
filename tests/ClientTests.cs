/*
 * Exercises the client's local storage and its HTTP server client through a container built by
 * TestHost.CreateAsync, so each test gets its own registrations and data. The storage tests check
 * optimistic-concurrency timestamps and the events published on save. The server tests start local
 * servers with StandIn.Start and use ServerHttpClient to drive sign-in, timeline publishing,
 * change paging, tag combination lists and conditional reads. Every client comes from
 * CreateClient, which passes no credentials, so authentication has to come from an explicit header
 * or from the authenticate calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using ManicTime.Client.Android.TagCombinations;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.ServerCommunication.V3;
using ManicTime.Client.ServerCommunication.V3.Resources;
using ManicTime.Client.Storage.ServerCommunication;
using ManicTime.Client.Storage.SslCertificates;
using ManicTime.Storage;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.Http;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Databases.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Xunit;

namespace Tests
{
    public class ClientTests
    {
        /// <summary>
        /// One shared token for every async call; the tests never cancel, so cancellation paths are
        /// not covered here.
        /// </summary>
        private static readonly CancellationToken None = CancellationToken.None;

        /// <summary>
        /// Resolves ServerHttpClientFactory and builds a client for one URL with
        /// NoCredentials.Value. Extra headers, such as an Authorization bearer token, go through
        /// the params array; an empty array adds none.
        /// </summary>
        private static ServerHttpClient CreateClient(IContainer container, string url, params KeyValuePair<string, string>[] headers) =>
            container.Resolve<ServerHttpClientFactory>().CreateHttpClient(url, NoCredentials.Value, headers);

        [Fact]
        public async Task TagCombinationList_SavesGetsAndDeletes_PublishingItsEvents()
        {
            var container = await TestHost.CreateAsync();
            var database = container.Resolve<ITagCombinationListDatabase>();
            var events = new List<object>();
            var publisher = container.Resolve<IEventPublisher>();
            // Both event types are collected into one list, so the assertion below can check their
            // order and not just that they were raised.
            publisher.GetEvent<TagCombinationListInvalidated>().Subscribe(events.Add);
            publisher.GetEvent<TagCombinationListSaved>().Subscribe(events.Add);

            // A list with a null timestamp is a first insert and gets sequence 1. The entry "a, b"
            // is one combination, and on reading it back it is split into the tags a and b.
            var saved = await database.SaveTagCombinationListAsync(new TagCombinationList("c1", new[] { "a, b", "c" }, null), None);
            Assert.Equal(1, saved.Timestamp.Sequence);
            // On a first save the invalidation event is expected before the saved event.
            Assert.Equal(new[] { typeof(TagCombinationListInvalidated), typeof(TagCombinationListSaved) }, events.Select(e => e.GetType()));
            // Reads the raw Data column to check that the timestamp is kept outside the serialized
            // document.
            using (var connection = await container.Resolve<ISqlDatabase>().OpenConnectionAsync(None))
                Assert.DoesNotContain("\"Timestamp\"", (string)connection.ExecuteScalar("select Data from Document"));

            var loaded = await database.GetTagCombinationListAsync(None);
            Assert.Equal(new[] { "a", "b" }, loaded.AllowedTagCombinations[0].Tags);
            // The loaded timestamp must equal the one returned by the save, because it is what the
            // next save presents for the concurrency check.
            Assert.Equal(saved.Timestamp, loaded.Timestamp);

            events.Clear();
            // Saving the loaded list unchanged raises the sequence from 1 to 2 and publishes only
            // a saved event, with no invalidation.
            var again = await database.SaveTagCombinationListAsync(loaded, None);
            Assert.Equal(2, again.Timestamp.Sequence);
            Assert.IsType<TagCombinationListSaved>(events.Single());
            // Switching the first value from c1 to c2 makes this save publish an invalidation. It
            // lands at index 1, after the saved event left by the previous save.
            await database.SaveTagCombinationListAsync(new TagCombinationList("c2", new string[0], again.Timestamp), None);
            Assert.IsType<TagCombinationListInvalidated>(events[1]);

            var latest = await database.GetTagCombinationListAsync(None);
            // A save carrying the sequence 2 timestamp after sequence 3 was written is rejected as
            // a concurrency conflict.
            await Assert.ThrowsAsync<DBConcurrencyException>(() => database.SaveTagCombinationListAsync(again, None));
            await database.DeleteTagCombinationListAsync(None);
            Assert.Null(await database.GetTagCombinationListAsync(None));
            // After the delete even the latest timestamp is stale, so the save is refused instead
            // of recreating the row.
            await Assert.ThrowsAsync<DBConcurrencyException>(() => database.SaveTagCombinationListAsync(latest, None));
        }

        [Fact]
        public async Task SslCertificateExceptions_AreSavedByThumbprint()
        {
            var database = (await TestHost.CreateAsync()).Resolve<ISslCertificateExceptionDatabase>();
            // "AB" is the key that GetAsync looks up below. The first save gets sequence 1, and
            // saving the returned object again gives sequence 2.
            var first = await database.SaveAsync(new SslCertificateException("AB", null, default(DateTime)), None);
            var second = await database.SaveAsync(first, None);

            Assert.Equal(1, first.Timestamp.Sequence);
            Assert.Equal(2, second.Timestamp.Sequence);
            // UpdatedUtcTime is expected to be filled in on save, because the input carried
            // default(DateTime).
            Assert.True(second.UpdatedUtcTime > DateTime.UtcNow.AddMinutes(-1));
            Assert.Equal(second.Timestamp, (await database.GetAsync("AB", None)).Timestamp);
            Assert.Null(await database.GetAsync("CD", None));
            // A null input is accepted and returns null instead of throwing.
            Assert.Null(await database.SaveAsync(null, None));
        }

        [Fact]
        public async Task SignIn_WithBearerAndNtlm()
        {
            var container = await TestHost.CreateAsync();
            // Two servers with the same user and password, one using the default scheme and one
            // using NTLM. This lets each authenticate method be tried against both the matching
            // and the mismatched scheme.
            using (var bearer = StandIn.Start(user: "u", password: "p"))
            using (var ntlm = StandIn.Start(user: "u", password: "p", auth: "ntlm"))
            {
                var bearerClient = CreateClient(container, bearer.Url);
                var ntlmClient = CreateClient(container, ntlm.Url);
                // The authentication type is read before any sign-in, so a caller can choose which
                // authenticate method to use.
                Assert.Equal("bearer", await bearerClient.GetAuthenticationTypeAsync(None));
                Assert.Equal("ntlm", await ntlmClient.GetAuthenticationTypeAsync(None));

                var signedIn = await bearerClient.AuthenticateOAuthAsync("u", "p", None);
                Assert.Equal(HttpAuthenticationStatus.Success, signedIn.Status);
                // bearerClient does not keep the token it received. A second client has to carry
                // it in an Authorization header, which is why the plain client below gets 401.
                var withToken = CreateClient(container, bearer.Url, new KeyValuePair<string, string>("Authorization", "Bearer " + signedIn.AccessToken));
                Assert.NotNull((await withToken.GetHomeAsync(None)).Resource.Links.Url("manictime/timelines"));
                var refused = await Assert.ThrowsAsync<HttpStatusCodeException>(() => bearerClient.GetHomeAsync(None));
                Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);

                // A wrong password reports InvalidCredentials, and the exception built from that
                // result carries the generic message.
                var wrongPassword = await bearerClient.AuthenticateOAuthAsync("u", "x", None);
                Assert.Equal(HttpAuthenticationStatus.InvalidCredentials, wrongPassword.Status);
                Assert.Equal("Invalid username or password.", ManicTimeAuthenticationException.Create(wrongPassword).Message);
                // OAuth against the NTLM server reports the mismatch, and the message names the
                // type that server announced.
                var oauthOnNtlm = await ntlmClient.AuthenticateOAuthAsync("u", "p", None);
                Assert.Equal(HttpAuthenticationStatus.UnsupportedAuthenticationMethod, oauthOnNtlm.Status);
                Assert.Equal("Unsupported authentication method, should use 'ntlm' instead.", ManicTimeAuthenticationException.Create(oauthOnNtlm).Message);

                var credentials = new NetworkCredential("u", "p", "domain");
                Assert.Equal(HttpAuthenticationStatus.Success, (await ntlmClient.AuthenticateNtlmAsync(credentials, None)).Status);
                // The reverse mismatch, NTLM against the bearer server, reports the same status.
                var ntlmOnBearer = await bearerClient.AuthenticateNtlmAsync(credentials, None);
                Assert.Equal(HttpAuthenticationStatus.UnsupportedAuthenticationMethod, ntlmOnBearer.Status);
                // Built directly rather than taken from a server call, to check that an NTLM
                // credential failure mentions the Domain/Username format.
                var invalidNtlm = new HttpAuthenticationResult(HttpAuthenticationStatus.InvalidCredentials, "ntlm");
                Assert.Contains("'Domain/Username'", ManicTimeAuthenticationException.Create(invalidNtlm).Message);
            }
        }

        /// <summary>
        /// Builds one Tag insert change per sequence number, with Name set to "t" plus the number,
        /// so 1, 2, 3 give t1, t2, t3 in that order.
        /// </summary>
        private static V3ChangeResource[] Changes(params int[] sequences) => sequences
            .Select(s => V3ChangeResource.Create(new Change(RandomSequence.Create(s), ChangeType.Insert, "Tag", s, null, new EntityValues { ["Name"] = "t" + s }, false, DateTime.UtcNow)))
            .ToArray();

        [Fact]
        public async Task Timelines_ArePublishedListedChangedAndDeleted()
        {
            var container = await TestHost.CreateAsync();
            // One Tag schema resource is shared by every publish and change post in this test.
            var schema = V3TimelineSchemaResource.Create(ChangeLogSchemas.Tag.Type);
            using (var server = StandIn.Start())
            {
                var client = CreateClient(container, server.Url);
                Assert.NotNull((await client.GetHomeAsync(None)).Resource.Links.Url("manictime/token"));

                // Publishing with a key ties the timeline to this device: the home environment
                // carries the local environment id and device name.
                var published = (await client.PublishTimelineAsync("k1", "one", schema, false, None)).Resource;
                var device = container.Resolve<IDeviceInfoReader>().GetDeviceInfo();
                Assert.Equal(device.EnvironmentId, published.HomeEnvironment.EnvironmentId);
                Assert.Equal(device.DeviceName, published.HomeEnvironment.DeviceName);
                // Republishing an existing key with false gives 409, while passing true replaces
                // the name with "two".
                var conflict = await Assert.ThrowsAsync<HttpStatusCodeException>(() => client.PublishTimelineAsync("k1", "one", schema, false, None));
                Assert.Equal(HttpStatusCode.Conflict, conflict.StatusCode);
                Assert.Equal("two", (await client.PublishTimelineAsync("k1", "two", schema, true, None)).Resource.Name);

                // With a null key and name, the timeline is homed on the server's environment, and
                // the response reports that id separately as well.
                var serverTimeline = await client.PublishTimelineAsync(null, null, schema, false, None);
                Assert.Equal(server.EnvironmentId, serverTimeline.Resource.HomeEnvironment.EnvironmentId);
                Assert.Equal(server.EnvironmentId, serverTimeline.ServerEnvironmentId);
                // By these assertions, "Tags" matches both timelines, the environment filter
                // returns only k1, and "Other" matches nothing.
                Assert.Equal(2, (await client.GetTimelinesAsync(null, false, null, "Tags", None)).Resource.Timelines.Length);
                Assert.Equal("k1", (await client.GetTimelinesAsync(null, true, device.EnvironmentId, null, None)).Resource.Timelines.Single().TimelineKey);
                Assert.Empty((await client.GetTimelinesAsync(null, false, null, "Other", None)).Resource.Timelines);

                Assert.Equal("two", (await client.GetTimelineAsync("k1", None)).Resource.Name);
                // The first GetTimelineAsync leaves a self link for this server and key in
                // UrlCache. The repeated read must give the same result once that URL is cached.
                Assert.NotNull(container.Resolve<UrlCache>().GetTimelineUrl(server.Url, "k1", "self"));
                Assert.Equal("two", (await client.GetTimelineAsync("k1", None)).Resource.Name);

                var changes = Changes(1, 2, 3);
                await client.SendChangesAsync("k1", new V3ChangesPostRequestResource { Schema = schema, Changes = changes }, None);
                // Expecting the first change as the last one, when the log already ends at the
                // third, is refused with 409.
                var stale = await Assert.ThrowsAsync<HttpStatusCodeException>(() => client.SendChangesAsync("k1",
                    new V3ChangesPostRequestResource { Schema = schema, ExpectedLastChangeId = changes[0].ChangeId, Changes = Changes(4) }, None));
                Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
                // Paging after change 1 with a limit of 1 returns only change 2 (Name t2).
                // LastChangeId still reports change 3 as the end of the log.
                var page = (await client.GetChangesAsync("k1", changes[0].ChangeId, 1, None)).Resource;
                Assert.Equal(changes[1].ChangeId, page.Changes.Single().ChangeId);
                Assert.Equal("t2", page.Changes.Single().NewValues["Name"]);
                Assert.Equal(changes[2].ChangeId, page.LastChangeId);

                await client.DeleteTimelineAsync("k1", None);
                Assert.Null((await client.GetTimelineAsync("k1", None)).Resource);
                // Deleting a missing timeline throws InvalidOperationException, whereas reading
                // one returns a null resource.
                await Assert.ThrowsAsync<InvalidOperationException>(() => client.DeleteTimelineAsync("k1", None));
            }
        }

        [Fact]
        public async Task TagTimelines_OnOlderServers()
        {
            var container = await TestHost.CreateAsync();
            var schema = V3TimelineSchemaResource.Create(ChangeLogSchemas.Tag.Type);
            // Two servers announcing 3.0 and 2.0. The first still accepts a tag timeline; the
            // second is refused with 4.0 reported as the minimum.
            using (var older = StandIn.Start("3.0"))
            using (var tooOld = StandIn.Start("2.0"))
            {
                // The server-homed tag timeline comes back with the schema name "Tags".
                var created = (await CreateClient(container, older.Url).PublishTimelineAsync(null, null, schema, false, None)).Resource;
                Assert.Equal(older.EnvironmentId, created.HomeEnvironment.EnvironmentId);
                Assert.Equal("Tags", created.Schema.Name);

                var error = await Assert.ThrowsAsync<ServerVersionNotSupportedException>(() => CreateClient(container, tooOld.Url).PublishTimelineAsync(null, null, schema, false, None));
                Assert.Equal(new Version(4, 0), error.MinSupportedVersion);
                // On the 3.0 server, publishing a schema other than Tags throws
                // InvalidOperationException instead of an HTTP error.
                await Assert.ThrowsAsync<InvalidOperationException>(() => CreateClient(container, older.Url)
                    .PublishTimelineAsync(null, null, new V3TimelineSchemaResource { Name = "Other", Version = "1.0" }, false, None));
            }
        }

        [Fact]
        public async Task TagCombinationList_IsPublishedAndReadWithItsETag()
        {
            var container = await TestHost.CreateAsync();
            using (var server = StandIn.Start())
            {
                var client = CreateClient(container, server.Url);
                await client.PublishTagCombinationListAsync(new[] { "a, b" }, None);
                var list = await client.GetTagCombinationListAsync(null, None);
                Assert.Equal(new[] { "a, b" }, list.Resource.TagCombinations);

                // Sending back the ETag from the first read gets 304 with no resource, so the
                // caller has to keep its earlier copy.
                var unchanged = await client.GetTagCombinationListAsync(list.Headers.ETag.Tag, None);
                Assert.Equal(HttpStatusCode.NotModified, unchanged.StatusCode);
                Assert.Null(unchanged.Resource);
            }
        }

        [Fact]
        public void RequestHeaders_DescribeTheEnvironment()
        {
            // Builds the full host container from settings written to a fresh temporary directory,
            // instead of using TestHost.
            var container = Host.Program.BuildContainer(new ManicTime.Client.Synchronization.GlobalAppSettings(TestHost.WriteSettings(TempDir.Create())));
            var headers = container.Resolve<ServerHttpHeaders>().Enumerate().ToDictionary(h => h.Key, h => h.Value);
            Assert.Equal(container.Resolve<IDeviceInfoReader>().GetDeviceInfo().EnvironmentId, headers["ManicTime-Env-EnvironmentId"]);
            // The keys are compared as a sequence, so exactly these three headers are expected, in
            // this order.
            Assert.Equal(new[] { "ManicTime-Env-EnvironmentId", "ManicTime-Env-DeviceName", "ManicTime-Env-OperatingSystem" }, headers.Keys);
        }
    }
}
