/*
 * Builds a throwaway ASP.NET site in the temp folder, starts an application host on it, and runs
 * WebHost inside that application so DBUtility's photo helpers see a real web root. WebHost.Run
 * fakes a request, seeds two image files, and calls each helper with one base64 photo, returning
 * their answers as strings. The test then compares the path part of each answer and checks that
 * the written files exist anywhere under the site.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using DBUtility;
using Xunit;

namespace DorbeBex.Tests
{
    /// <summary>DBUtility's web photo storage, run in Mono's ASP.NET host with a request of its own.</summary>
    public class WebPhotoTests
    {
        [Fact]
        public void WebPhotosAreStoredUnderTheSitesResources()
        {
            string site = Path.Combine(Path.GetTempPath(), "dorbebex-site-" + Guid.NewGuid().ToString("N"));
            // ApplicationHost loads the host type from the site's bin folder, so both assemblies
            // must be copied there before CreateApplicationHost is called.
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            foreach (string dll in new[] { "DorbeBex.Tests.dll", "DBUtility.dll" })
            {
                File.Copy(Path.Combine(ServiceFixture.Output, dll), Path.Combine(site, "bin", dll));
            }
            // The result is a proxy into another application domain, which is why WebHost derives
            // from MarshalByRefObject and Run passes back only strings.
            WebHost host = (WebHost)ApplicationHost.CreateApplicationHost(typeof(WebHost), "/", site);
            string photo = ServiceFixture.Photo();
            string[] answers = host.Run(photo);
            // Record and blacklist paths carry the current date as eight digits: year, then month,
            // then day.
            string today = DateTime.Now.ToString("yyyyMMdd");
            Assert.Equal(new[]
            {
                "Resources/RsEmpPhoto/5/Face/SN1/face1.png",
                "Resources/RsEmpPhoto/E001/Record/SN1/" + today + "/rec1.png",
                "Resources/RsEmpPhoto/E001/Blacklist/SN1/" + today + "/black1.png",
                "Resources/RsEmpPhoto/ParkingPhoto/8/park1.JPEG",
                "Resources/RsEmpPhoto/plain1.JPEG",
                "Resources/RsEmpPhoto/9/hex1.JPEG",
                "Resources/RsEmpPhoto/9/bytes1.JPEG",
                "Resources/RsEmpPhoto/9/copy1.JPEG",
                photo.Substring(0, 20),
                "True",
            }, answers.Select(a => a.Split('*')[0]).Select((a, i) => i == 8 ? a.Substring(0, 20) : a));
            string[] files = Directory.GetFiles(site, "*", SearchOption.AllDirectories).Select(Path.GetFileName).ToArray();
            // copy1 is left out here because the last answer of Run checks it directly.
            foreach (string name in new[] { "face1.png", "rec1.png", "black1.png", "park1.JPEG", "plain1.JPEG", "hex1.JPEG", "bytes1.JPEG" })
            {
                Assert.Contains(files, f => f.EndsWith(name));
            }
        }
    }

    /// <summary>Runs the web photo helpers inside the ASP.NET application, during a request.</summary>
    public class WebHost : MarshalByRefObject
    {
        public string[] Run(string photo)
        {
            // Server.MapPath and Request.ApplicationPath need a current request, so one is set up
            // before any helper runs.
            HttpContext.Current = new HttpContext(new SimpleWorkerRequest("default.aspx", "", new StringWriter()));
            byte[] bytes = Convert.FromBase64String(photo);
            // The helpers join the application's folder and a path written with backslashes; on Linux that is one file name.
            string root = HttpContext.Current.Server.MapPath("~");
            // Seeds the source file that CopyImagePath copies to copy1.
            File.WriteAllBytes(root + "Resources\\RsEmpPhoto\\old.JPEG", bytes);
            // Seeds the file that GetBase64FromImageWeb reads back as base64.
            File.WriteAllBytes(HttpContext.Current.Server.MapPath(HttpContext.Current.Request.ApplicationPath) + "\\web.JPEG", bytes);
            return new[]
            {
                Util.Base64GenImagePath(5, photo, "face1", "SN1"),
                Util.Base64GenImagePath("SN1", photo, "rec1", "E001"),
                Util.Base64GenImagePathBlacklist("SN1", photo, "black1", "E001"),
                Util.Base64GenImagePath_Save(8, photo, "park1"),
                Util.Base64GenImagePath(photo, "plain1"),
                Util.GenImagePath(9, "0x" + Util.ToHexString(bytes), "hex1"),
                Util.GenImagePath(9, bytes, "bytes1"),
                Util.CopyImagePath(9, "Resources/RsEmpPhoto/old.JPEG?v=1", "copy1"),
                Util.GetBase64FromImageWeb("/web.JPEG"),
                File.Exists(root + "Resources\\RsEmpPhoto\\9\\copy1.JPEG").ToString(),
            };
        }
    }
}
