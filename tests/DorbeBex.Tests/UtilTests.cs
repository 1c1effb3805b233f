/*
 * Calls the static helpers of the service's DBUtilityHW.Util (aliased HW) and of the library's
 * DBUtility.Util directly, with fixed inputs, and checks their outputs. Pictures come from
 * ServiceFixture.Photo and go to fresh temporary folders, ciphertext is cross-checked with the
 * framework's own DES and AES classes, HttpPost is met by a local HttpListener, and the SQL
 * helpers run against the tests' database. Being in the "service" collection, these tests do not
 * run in parallel with the record and start tests.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using DBUtility;
using Xunit;
using HW = DBUtilityHW.Util;

namespace DorbeBex.Tests
{
    /// <summary>The helpers of DBUtilityHW.Util (the service) and DBUtility.Util (the library).</summary>
    [Collection("service")]
    public class UtilTests
    {
        /// <summary>
        /// The 3DES key is 24 ASCII characters and the DES key 8, matching those ciphers' key sizes
        /// in bytes.
        /// </summary>
        private const string TripleDesKey = "0123456789abcdefABCDEF01", DesKey = "8bytekey";

        private static string Folder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dorbebex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string DesHex(string text)
        {
            // Uses the key bytes as the IV too, with the provider's default CBC mode and PKCS7
            // padding; MD5Decrypt must undo exactly this.
            using (DESCryptoServiceProvider des = new DESCryptoServiceProvider { Key = Encoding.ASCII.GetBytes(DesKey), IV = Encoding.ASCII.GetBytes(DesKey) })
            {
                byte[] plain = Encoding.Default.GetBytes(text);
                // BitConverter gives "0A-1B"-style text; dropping the dashes leaves upper-case hex
                // such as "0A1B".
                return BitConverter.ToString(des.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length)).Replace("-", "");
            }
        }

        [Fact]
        public void ServicePhotosAreResizedZoomedAndWatermarked()
        {
            string small = ServiceFixture.Photo(100), large = ServiceFixture.Photo(600), unchanged = ServiceFixture.Photo(300);
            byte[] bytes = null;
            // The ref overload also returns the resized picture's bytes; the 100-wide photo grows
            // to 150, the 600-wide one shrinks to 500, and the 300-wide one is left as the same
            // string.
            HW.Imresize(ref small, ref bytes, "K1");
            HW.Imresize(ref large, "K2");
            HW.Imresize(ref unchanged, "K3");
            Assert.Equal(150, new Bitmap(new MemoryStream(bytes)).Width);
            Assert.Equal(500, new Bitmap(new MemoryStream(Convert.FromBase64String(large))).Width);
            Assert.Equal(ServiceFixture.Photo(300), unchanged);
            // ZoomImage brings an 800x400 bitmap to width 500.
            Assert.Equal(500, HW.ZoomImage(new Bitmap(800, 400), 0, 500).Width);

            string marked = HW.Base64GenImagePath_Watermark("110101199001011234", "张三", ServiceFixture.Photo(), "mark1", "2026-01-02 08:00:00", "1");
            Assert.NotEqual(ServiceFixture.Photo(), marked);
            // The watermarked copy is saved under a folder named for the day of the time argument,
            // with the given file name and a .JPEG extension.
            Assert.True(File.Exists(HW.GetRootPath() + "/Watermark/20260102\\mark1.JPEG"));

            string folder = Folder(), file = Path.Combine(folder, "p.jpg");
            Assert.NotNull(HW.Base64StringToImage(ServiceFixture.Photo(), folder, file));
            // The saved picture keeps the default photo's height of 200 after a round trip through
            // the file and Base64.
            Assert.Equal(200, new Bitmap(new MemoryStream(Convert.FromBase64String(HW.GetBase64FromImage(file)))).Height);
        }

        [Fact]
        public void TerminalTokensAreMadeAndChecked()
        {
            const string sn = "84E0F42000000001";
            string today = DateTime.Now.ToString("yyyyMMdd");
            // GenYFKey is private, so reflection calls it with the date as an int and the serial.
            string Key(string date, string serial) => (string)typeof(HW).GetMethod("GenYFKey", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { int.Parse(date), serial });
            string key = Key(today, sn);
            string error = "";
            // A token is the yyyyMMdd date followed by YFEncode of the day's key and the serial;
            // today's token for the same serial is accepted.
            Assert.True(HW.ValidYFEncode(today + HW.YFEncode(key, sn), sn, ref error));
            // A token made for another serial fails, and error is set to the token-check message.
            Assert.False(HW.ValidYFEncode(today + HW.YFEncode(key, "other"), sn, ref error));
            Assert.Equal("令牌校验错误", error);
            // A date far in the past fails with the date message, even though its hash part is
            // today's.
            Assert.False(HW.ValidYFEncode("20000101" + HW.YFEncode(key, sn), sn, ref error));
            Assert.Equal("令牌日期部分有误", error);
            // Yesterday's token still holds (also on the first of a month); one dated ahead does not, nor the key that is no setting.
            string yesterday = DateTime.Today.AddDays(-1).ToString("yyyyMMdd"), ahead = DateTime.Today.AddYears(1).ToString("yyyyMMdd");
            Assert.True(HW.ValidYFEncode(yesterday + HW.YFEncode(Key(yesterday, sn), sn), sn, ref error));
            // A token dated one year ahead is refused, even though its hash part was built for
            // that date.
            Assert.False(HW.ValidYFEncode(ahead + HW.YFEncode(Key(ahead, sn), sn), sn, ref error));
            Assert.Equal("令牌日期部分有误", error);
            Assert.False(HW.ValidYFEncode("public-key-placeholder", sn, ref error));
            // A 16-character serial with this start counts as YuFan; the 7-character prefix alone
            // does not.
            Assert.True(HW.IsYuFan(sn));
            Assert.False(HW.IsYuFan("84E0F42"));
            // The one-argument YFEncode returns the digest as 32 upper-case hex digits.
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", HW.YFEncode("abc"));
        }

        [Fact]
        public void HttpPostSendsJsonAndReturnsTheAnswer()
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:19980/");
            listener.Start();
            Task serve = Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                // The listener echoes the request's content type and body joined by "|", so one
                // string checks both.
                byte[] answer = Encoding.UTF8.GetBytes(context.Request.ContentType + "|" + body);
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            });
            try
            {
                // HttpPost must send the JSON as UTF-8 with this exact content type, keeping the
                // Chinese character intact.
                Assert.Equal("application/json;charset=UTF-8|{\"a\":\"中\"}", HW.HttpPost("http://127.0.0.1:19980/post", "{\"a\":\"中\"}"));
                // Waiting lets any exception from the listener task fail the test.
                serve.Wait();
                // Nothing listens on port 19981, and HttpPost returns "" instead of throwing.
                Assert.Equal("", HW.HttpPost("http://127.0.0.1:19981/none", "{}"));
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void DeletePicRemovesDayFoldersOlderThanThreeDays()
        {
            string path = Path.Combine(Folder(), "photoes");
            // Day folders are joined with a backslash, as DeletePic expects; one is ten days old
            // and one is one day old.
            string old = path + "\\" + DateTime.Today.AddDays(-10).ToString("yyyyMMdd"), recent = path + "\\" + DateTime.Today.AddDays(-1).ToString("yyyyMMdd");
            Directory.CreateDirectory(old);
            Directory.CreateDirectory(recent);
            HW.DeletePic(path);
            Assert.False(Directory.Exists(old));
            Assert.True(Directory.Exists(recent));
        }

        [Fact]
        public void ServiceCryptoAndTimeHelpers()
        {
            // Decode must still succeed when each '+' of the Base64 text arrives as a space.
            Assert.Equal("对称加密", HW.Decode(HW.Encode("对称加密", TripleDesKey).Replace("+", " "), TripleDesKey));
            // Assert.Throws matches the exact type, so a wrong key must surface as
            // System.Exception, not as a subclass.
            Assert.Throws<Exception>(() => HW.Decode(HW.Encode("x", TripleDesKey), "FEDCBA9876543210fedcba98"));
            Assert.Equal("secret", HW.MD5Decrypt(DesHex("secret"), DesKey));
            // The AES check uses a 16-byte key in ECB mode with default PKCS7 padding; AesEncrypt
            // must match this and return Base64.
            using (RijndaelManaged aes = new RijndaelManaged { Key = Encoding.UTF8.GetBytes("0123456789abcdef"), Mode = CipherMode.ECB })
            {
                byte[] encrypted = Convert.FromBase64String(HW.AesEncrypt("aes text", "0123456789abcdef"));
                Assert.Equal("aes text", Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(encrypted, 0, encrypted.Length)));
            }
            // Empty input returns null, not an empty string.
            Assert.Null(HW.AesEncrypt("", "0123456789abcdef"));
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The timestamp is in Unix seconds; the range allows for the clock moving between the
            // two readings.
            Assert.InRange(long.Parse(HW.GetTimeStamp()), now - 1, now + 2);
            // The argument is read as Unix milliseconds and returned as local time.
            Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1700000000000).LocalDateTime, HW.TicksToDate(1700000000000));
            // Keys come out in ascending order whatever the insertion order, joined as key=value
            // with "&".
            Assert.Equal("a=1&b=2&c=3", HW.getParamSrc(new Dictionary<string, string> { { "c", "3" }, { "a", "1" }, { "b", "2" } }));
        }

        [Fact]
        public void LibrarySqlHelpersBuildStatementsAndModels()
        {
            Dictionary<string, string> fields = new Dictionary<string, string> { { "QyNO", "Q9" }, { "QyName", "九号" } };
            // true builds the column list with matching @-parameters for an INSERT; the parameters
            // are named after the dictionary keys.
            System.Data.SqlClient.SqlParameter[] parameters = Util.DictionaryToParas(fields, true, out string sql);
            Assert.Equal("(QyNO,QyName) VALUES (@QyNO,@QyName)", sql);
            DbHelperSQL.ExecuteSql("INSERT INTO cyQiYu " + sql, parameters);
            fields["QyName"] = "第九";
            // false builds a SET list from the same names, so the UPDATE can also reuse @QyNO in
            // its WHERE clause.
            parameters = Util.DictionaryToParas(fields, false, out sql);
            Assert.Equal("SET QyNO=@QyNO,QyName=@QyName", sql);
            DbHelperSQL.ExecuteSql("UPDATE cyQiYu " + sql + " WHERE QyNO=@QyNO", parameters);
            DataTable table = DbHelperSQL.Query("SELECT QyNO, QyName FROM cyQiYu WHERE QyNO='Q9'").Tables[0];
            // getJsonStr writes each row as an object, with this exact spacing inside the array.
            Assert.Equal("[ { \"QyNO\":\"Q9\",\"QyName\":\"第九\"}]", Util.getJsonStr(table));

            DataTable status = DbHelperSQL.Query("SELECT * FROM IntDevServe WHERE ServeName='DorbeBex'").Tables[0];
            // Maps the row's columns onto the model's properties; Single requires exactly one
            // DorbeBex row.
            Model.IntDevServe model = Util.ModelConvertHelper<Model.IntDevServe>.ConvertToModel(status).Single();
            Assert.Equal(new object[] { "DorbeBex", "汉王云服务", true }, new object[] { model.ServeName, model.ServeDes, model.IsEnable });
        }

        [Fact]
        public void LibraryPictureHelpers()
        {
            string folder = Folder(), file = Path.Combine(folder, "p.jpg");
            Bitmap saved = Util.Base64StringToImage(ServiceFixture.Photo(), folder, file);
            Assert.Equal(200, saved.Width);
            // GetPictureData returns the file's bytes unchanged.
            byte[] data = Util.GetPictureData(file);
            Assert.Equal(File.ReadAllBytes(file), data);
            Image image = Util.ReturnPhoto(data);
            // The leading 'B' matches the BMP header, so PhotoImageInsert writes the image as a
            // bitmap.
            Assert.Equal((byte)'B', Util.PhotoImageInsert(image)[0]);
            Assert.Equal(200, Util.ReturnPhoto(Convert.FromBase64String(Util.GetBase64FromImage(file))).Height);
            // A missing file gives an empty string instead of an exception.
            Assert.Equal("", Util.GetBase64FromImage(Path.Combine(folder, "none.jpg")));
            Assert.False(Util.GetImageIsDefault(file));
            // Each byte becomes two upper-case hex digits; 26 gives "1A" and 0 gives "00".
            Assert.Equal("00FF1A", Util.ToHexString(new byte[] { 0, 255, 26 }));
        }

        [Fact]
        public void LibraryCryptoHelpers()
        {
            Assert.Equal("对称加密", Util.Decode(Util.Encode("对称加密", TripleDesKey), TripleDesKey));
            // Input that is not Base64 must also surface as a plain System.Exception.
            Assert.Throws<Exception>(() => Util.Decode("not base64!", TripleDesKey));
            Assert.Equal("secret", Util.MD5Decrypt(DesHex("secret"), DesKey));
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Assert.InRange(long.Parse(Util.GetTimeStamp()), now - 1, now + 2);
            // The library's getParamSrc sorts keys in the same way as the service's version.
            Assert.Equal("a=1&b=2", Util.getParamSrc(new Dictionary<string, string> { { "b", "2" }, { "a", "1" } }));
        }
    }
}
