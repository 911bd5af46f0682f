using System;
using System.IO;
using System.Text;
using System.Threading;
using BrileVel.Core;
using BrileVel.Win;
using Xunit;

namespace FensaNia.Tests
{
    /// <summary>The catalog from the CDN and its offline cache, and the mirror rules downloads rest on.</summary>
    public class CdnTests
    {
        private const string CatalogJson = @"{""env"":""stg"",""launcher"":{""version"":""1.2.0"",""path"":""launcher/blobs/"",""size"":5,""md5"":""0123456789abcdef0123456789abcdef""},
 ""games"":[{""id"":""thanhlong"",""name"":""Thanh Long Huyền Thoại"",""exe"":""ThanhLong.exe"",""folder"":""ThanhLong"",""dataDir"":""LocalLow\\MelsaTec\\ThanhLong"",
   ""manifest"":""games/thanhlong/manifest.json"",""logo"":""games/thanhlong/logo.png""},
  {""id"":""bualinh"",""name"":""Bùa Linh"",""exe"":""BuaLinh.exe"",""folder"":""BuaLinh"",""manifest"":""games/bualinh/manifest.json""}],
 ""telemetry"":{""sentryDsn"":""http://k@localhost:1/1""}}";

        [Fact]
        public void TheCatalogIsReadFromTheCdnAndServesFromTheCacheOffline()
        {
            var cdn = new FakeCdn();
            cdn.Files["launcher/catalog.json"] = Encoding.UTF8.GetBytes(CatalogJson);
            string root = Temp.Dir();

            var fresh = Json.Parse<Catalog>(CdnClient.ReadText(cdn.Client(), "launcher/catalog.json", CancellationToken.None));
            Json.WriteFileAtomic(MainForm.CatalogCachePath(root), Json.Write(fresh));
            Catalog cached = MainForm.LoadCachedCatalog(root);

            foreach (Catalog c in new[] { fresh, cached })
            {
                Assert.Equal(new[] { "thanhlong", "bualinh" }, c.Games.ConvertAll(g => g.Id));
                Assert.Equal("Thanh Long Huyền Thoại", c.Games[0].Name);
                Assert.Equal("LocalLow\\MelsaTec\\ThanhLong", c.Games[0].DataDir);
                Assert.Null(c.Games[1].Background);
                Assert.Equal("1.2.0", c.Launcher.Version);
                Assert.Equal("http://k@localhost:1/1", c.Telemetry.SentryDsn);
                Assert.Null(c.Telemetry.BugslyDsn);
            }
            Assert.Null(MainForm.LoadCachedCatalog(Temp.Dir()));
        }

        [Fact]
        public void ADeadMirrorFailsOverAndTheLiveOneIsPreferredAfterwards()
        {
            var cdn = new FakeCdn { DeadHost = "a.test" };
            cdn.Files["x.txt"] = Encoding.UTF8.GetBytes("x");
            CdnClient client = cdn.Client("http://a.test", "http://b.test/");

            Assert.Equal("x", CdnClient.ReadText(client, "x.txt", CancellationToken.None));
            Assert.Equal(1, client.PreferredIndex);
            cdn.Files.TryRemove("x.txt", out _);
            var e = Assert.Throws<IOException>(() => client.Open("x.txt", false, CancellationToken.None));
            Assert.Contains("x.txt", e.Message);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void AStalledOrBrokenBodyFailsTheReadAndDemotesTheMirror(bool stall)
        {
            var cdn = stall ? new FakeCdn { StallHost = "a.test" } : new FakeCdn { ResetHost = "a.test" };
            var m = cdn.Publish("1", "a.bin", "payload");
            CdnClient client = cdn.Client("http://a.test/", "http://b.test/");
            string target = Path.Combine(Temp.Dir(), "a.bin");

            // The first attempt stalls or is reset mid-body on a.test, which demotes it; the retry comes from b.test.
            BlobFetcher.Fetch(client, m.BlobBase, m.Files[0].Md5, m.Files[0].Size, "a.bin", target, null, CancellationToken.None);

            Assert.Equal("payload", File.ReadAllText(target));
            Assert.Equal(1, client.PreferredIndex);
            Assert.False(File.Exists(target + ".part"));
        }
    }
}
