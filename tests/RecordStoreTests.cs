using System;
using Newtonsoft.Json.Linq;
using Npgsql;
using NpgsqlTypes;
using Xunit;

namespace RecordStorageWebService.Tests
{
    public class RecordStoreTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own store and its own
        /// appId.
        /// </summary>
        private RecordStore store = new RecordStore();
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, keeping each run's records apart
        /// from earlier runs.
        /// </summary>
        private String appId = "tests-" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// Registers appId in the applications table before each test, because the store refuses
        /// unregistered ids (see UnknownAppIdIsRefused).
        /// </summary>
        public RecordStoreTests()
        {
            using (var db = new Db())
            {
                using (NpgsqlCommand command = new NpgsqlCommand("INSERT INTO applications (appid) VALUES (:appid)", db.Connection))
                {
                    command.Parameters.Add(new NpgsqlParameter("appid", NpgsqlDbType.Varchar));
                    command.Parameters["appid"].Value = appId;
                    db.ExecuteCommand(command);
                }
            }
        }

        [Fact]
        public void StoreThenRetrieve()
        {
            String guid = store.StoreObject(appId, "{\"name\": \"Smith\"}");

            var obj = JObject.Parse(store.RetrieveObject(appId, guid));
            Assert.Equal(guid, (String)obj["guid"]);
            Assert.Equal("Smith", (String)obj["name"]);
            // A freshly generated guid was never stored, so the lookup yields null.
            Assert.Null(store.RetrieveObject(appId, Guid.NewGuid().ToString()));
        }

        [Fact]
        public void FindByIndexedValue()
        {
            String guid = store.StoreObject(appId, "{\"name\": \"Smith\", \"town\": \"Leeds\", \"indices\": [\"name\"]}");

            Assert.Equal(new[] { guid }, store.FindIndexedValue(appId, "name", "Smith"));
            // Only fields named in "indices" are searchable; "town" is not listed, so it finds
            // nothing.
            Assert.Empty(store.FindIndexedValue(appId, "town", "Leeds"));
        }

        [Fact]
        public void StoreWithGuidUpdatesObjectAndMovesIndex()
        {
            String guid = store.StoreObject(appId, "{\"name\": \"Smith\", \"indices\": [\"name\"]}");

            // Storing with an existing guid returns that guid and replaces the object, so the
            // "name" index moves from Smith to Jones.
            Assert.Equal(guid, store.StoreObject(appId, "{\"guid\": \"" + guid + "\", \"name\": \"Jones\", \"indices\": [\"name\"]}"));
            Assert.Equal("Jones", (String)JObject.Parse(store.RetrieveObject(appId, guid))["name"]);
            Assert.Empty(store.FindIndexedValue(appId, "name", "Smith"));
            Assert.Equal(new[] { guid }, store.FindIndexedValue(appId, "name", "Jones"));

            String unknown = Guid.NewGuid().ToString();
            // A guid that was never stored is refused rather than used to create a record.
            Assert.Throws<ArgumentException>(() => store.StoreObject(appId, "{\"guid\": \"" + unknown + "\", \"name\": \"Brown\"}"));
        }

        [Fact]
        public void UnknownAppIdIsRefused()
        {
            // This appId was never inserted, and the refusal surfaces as a PostgresException.
            Assert.Throws<PostgresException>(() => store.StoreObject("unregistered-" + Guid.NewGuid().ToString("N"), "{\"name\": \"Smith\"}"));
        }
    }
}
