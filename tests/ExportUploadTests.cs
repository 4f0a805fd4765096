using System;
using System.IO;
using System.Linq;
using System.Net;
using Analyze.Render;
using Autodesk.Revit;
using NeonRenderingServiceAPI;
using RevitRaaS;
using Xunit;
using File = System.IO.File;

namespace Tests
{
    public class ExportUploadTests
    {
        [Fact]
        public void ExportWritesTheSceneOfTheNamedViews()
        {
            var document = Host.Reset();

            var exported = ExportedRenderData.Export("A");

            Assert.Equal(new[] { "SPD", "view A" }, File.ReadAllLines(exported.OutputFileName));
            Assert.EndsWith(".spd", exported.OutputFileName);
            Assert.Equal(document.PathName, exported.DocumentOrigin);
            Assert.False(Host.Model.RunEnabled);
        }

        [Fact]
        public void EveryExportOverloadExportsByViewName()
        {
            var document = Host.Reset();
            var dbViews = document.Views;
            var hostViews = dbViews.Select(v => new Revit.Elements.Views.View3D(v)).ToList();

            var exports = new[]
            {
                ExportedRenderData.Export(dbViews[1]), ExportedRenderData.Export(hostViews[1]),
                ExportedRenderData.Export(dbViews.AsEnumerable().Reverse()), ExportedRenderData.Export(hostViews.AsEnumerable().Reverse())
            };

            Assert.Equal(new[] { "SPD", "view B" }, File.ReadAllLines(exports[0].OutputFileName));
            Assert.Equal(new[] { "SPD", "view B" }, File.ReadAllLines(exports[1].OutputFileName));
            Assert.Equal(new[] { "SPD", "view A", "view B" }, File.ReadAllLines(exports[2].OutputFileName));
            Assert.Equal(new[] { "SPD", "view A", "view B" }, File.ReadAllLines(exports[3].OutputFileName));
        }

        [Fact]
        public void ExportRefusesAnUnsavedDocumentAndAnUnknownView()
        {
            var document = Host.Reset();
            Assert.Equal("Render data export failed.", Assert.Throws<Exception>(() => ExportedRenderData.Export("C")).Message);

            document.PathName = "";
            Assert.Equal("You must save the current document to export render data.",
                Assert.Throws<Exception>(() => ExportedRenderData.Export("A")).Message);
        }

        [Fact]
        public void UploadSignsInAndStoresTheFile()
        {
            Host.Reset(signedIn: false);
            var exported = ExportedRenderData.Export("A");

            var uploaded = UploadedRenderData.Upload(exported);

            Assert.True(AdWebServicesBase.GetInstance().IsLoggedIn());
            Assert.StartsWith(Host.Cloud.Location + "/storage/files/v1/user/@me/service/raas/folder/", uploaded.RemoteFileName);
            Assert.Equal(File.ReadAllBytes(exported.OutputFileName), new WebClient().DownloadData(uploaded.RemoteFileName));
            Assert.Equal(uploaded.RemoteFileName.Split('/')[11], new RaaSClient(Host.Application).UploadSpd(exported.OutputFileName).Split('/')[11]);
        }

        [Fact]
        public void UploadFailsWhenSignedOutOrTheFileIsMissing()
        {
            Host.Reset(signedIn: false);
            var exported = ExportedRenderData.Export("A");
            var client = new RaaSClient(Host.Application);

            Assert.Throws<AuthenticationException>(() => client.UploadSpd(exported.OutputFileName));
            AdWebServicesBaseUI.GetInstance().RefusesLogin = true;
            Assert.StartsWith("Failed to login.", Assert.Throws<Exception>(() => UploadedRenderData.Upload(exported)).Message);

            Host.Reset();
            Assert.Throws<UploadException>(() => client.UploadSpd(exported.OutputFileName + ".missing"));
            var missing = new ExportedRenderData(exported.OutputFileName + ".missing", exported.DocumentOrigin);
            Assert.Equal("The path does not exist!", Assert.Throws<ArgumentException>(() => UploadedRenderData.Upload(missing)).Message);
        }
    }
}
