/*
 * Static helpers used across the program: mapping DataTable rows onto objects, building
 * parameterized SQL fragments and a hand-built JSON array from a table, and System.Drawing
 * routines that load images from files or Base64, resize them, stamp text or image watermarks and
 * turn them back into Base64. Several image helpers write intermediate JPEG files under the
 * application start-up folder, so files on disk are part of their result. It also wraps 3DES, DES
 * and AES, builds MD5 signatures used by the token check, converts Unix time, posts JSON over HTTP
 * and clears dated photo folders. Shared state is limited to a configured key read once and a lock
 * object with a flag in a nested class.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Net;
using System.Data.SqlClient;
using System.Text;
using System.Text.RegularExpressions;
using System.Security;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DBUtilityHW
{
    /// <summary>
    /// 工具类
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// Read once when the class is first used; it is null when the YFPublicKey setting is
        /// absent, and ValidYFEncode then skips the fixed-token shortcut.
        /// </summary>
        private static readonly string PublicKey = ConfigurationManager.AppSettings["YFPublicKey"];
        /// <summary>
        /// Fills a fresh T for each DataTable row by matching public property names to column
        /// names; the new() constraint is what lets the loop create each instance.
        /// </summary>
        public static class ModelConvertHelper<T> where T : new()
        {
            public static List<T> ConvertToModel(DataTable dt)
            {
                // 定义集合   
                List<T> ts = new List<T>();

                // Reused across all rows and properties; it only holds the current property name
                // for the column lookup and indexer.
                string tempName = "";

                // An empty table yields an empty list, not null.
                foreach (DataRow dr in dt.Rows)
                {
                    // A new instance per row, so each list element is independent.
                    T t = new T();
                    // 获得此模型的公共属性   
                    PropertyInfo[] propertys = t.GetType().GetProperties();
                    foreach (PropertyInfo pi in propertys)
                    {
                        tempName = pi.Name;  // 检查DataTable是否包含此列   
                        // DataColumnCollection.Contains ignores case, so a property named "name"
                        // also picks up a column "Name".
                        if (dt.Columns.Contains(tempName))
                        {
                            // 判断此属性是否有Setter   
                            if (!pi.CanWrite) continue;

                            // The raw cell object is assigned with no conversion by this code, so
                            // the property type must accept the column's value or SetValue throws
                            // and the whole conversion fails.
                            object value = dr[tempName];
                            // A database null leaves the property at whatever the T constructor
                            // set, usually its default.
                            if (value != DBNull.Value)
                                pi.SetValue(t, value, null);
                        }
                    }
                    ts.Add(t);
                }
                return ts;
            }
        }





        /// <summary>
        /// Fixed name strings shared with other code; some end in an underscore and some do not, so
        /// any caller that appends an identifier must use them exactly as written.
        /// </summary>
        public const string Emp_ZhenJian="Emp_ZhenJian_";


        public const string Emp_Now = "Emp_Now";
        public const string Emp_BankZPhoto = "Emp_BankZPhoto";
        public const string Emp_ShenFenZPhoto_ = "Emp_ShenFenZPhoto_";
        public const string Emp_ShenFenFPhoto_ = "Emp_ShenFenFPhoto_";
        public const string Emp_Ht = "Emp_Ht_";
        public const string Emp_Ht_Pdf = "Emp_Ht_Pdf";
        public const string Emp_Zs = "Emp_Zs_";
        public const string Emp_Zs_Pdf = "Emp_Zs_Pdf_";
        public const string Emp_Jtc="Emp_Jtc";
        public const string Emp_Jtc_Pdf = "Emp_Jtc_Pdf";
        public const string Emp_Tc="Emp_Tc";
        public const string Emp_Tc_Pdf = "Emp_Tc_Pdf";
        public const string Emp_Zjz="Emp_Zjz";
        public const string Emp_Zjz_Pdf = "Emp_Zjz_Pdf";
        public const string Emp_Hmd_Pdf = "Emp_Hmd_Pdf";


        /// <summary>
        /// 取得应用程序路径
        /// </summary>
        /// <returns></returns>
        public static string GetRootPath()
        {
            // The start-up folder of the WinForms process; the existence check is a guard and
            // normally finds the folder already there.
            string path = Application.StartupPath;
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }
        /// <summary>
        /// 取得运行日志路径
        /// </summary>
        /// <returns></returns>
        public static string GetLogPath()
        {
            // The trailing backslash lets callers append a file name directly, for example
            // GetLogPath() + "run.txt".
            string path = Application.StartupPath + "\\Log\\";
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            return path;
        }

        /// <summary>
        /// 取得检修通道服务器的照片路径
        /// </summary>
        /// <returns></returns>
        public static string GetHRServerPhotoPath()
        {
            string path = "";
            // A missing HRServerPhotoPath setting falls back to a photoes folder under the
            // start-up path; a configured value is used as is, with no trailing separator added.
            if (ConfigurationManager.AppSettings["HRServerPhotoPath"] == null)
            {
                path = Application.StartupPath + "\\photoes\\";
            }
            else
            {
                path = ConfigurationManager.AppSettings["HRServerPhotoPath"];
            }

            // The folder is created on every call if absent, so callers can write into the
            // returned path at once.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            return path;
        }

        public static string GetWebRootPath()
        {
            // An absent WebRootPath setting gives an empty string rather than null, so callers can
            // concatenate without a null check.
            string path = ConfigurationManager.AppSettings["WebRootPath"] == null ? "" : ConfigurationManager.AppSettings["WebRootPath"];
            return path;
        }

        /// <summary>
        /// Convenience form for callers that only need the Base64 result; the byte output goes into
        /// a local and is dropped.
        /// </summary>
        public static void Imresize(ref string base64, string kaoqinghao)
        {
            byte[] byteArr = null;
            Imresize(ref base64, ref byteArr, kaoqinghao);
        }
        /// <summary>
        /// 调整照片大小
        /// </summary>  
        public static void Imresize(ref string base64, ref byte[] byteArr, string kaoqinghao)
        {
            // Every failure is swallowed, so on any error base64 and byteArr keep whatever they
            // held before the failing step.
            try
            {
                // Both intermediate files go to StartupPath\tempPhoto; the GUID keeps repeated
                // calls for the same kaoqinghao from colliding, e.g. "123_<guid>.Jpeg" for the
                // decoded input and "123_<guid>_1.Jpeg" for the resized output.
                string physicalPath = Application.StartupPath + "\\tempPhoto";
                string guid = Guid.NewGuid().ToString("N");
                string path = physicalPath + "\\" + kaoqinghao + "_" + guid + ".Jpeg";
                string pathTemp = physicalPath + "\\" + kaoqinghao + "_" + guid + "_1.Jpeg";


                // Decodes base64, writes it to path and loads it back; null here means the string
                // was not valid Base64 or not an image, and the method then leaves both outputs
                // untouched.
                System.Drawing.Bitmap image = Base64StringToImage(base64, physicalPath, path);

                if (image != null)
                {
                    System.Drawing.Bitmap image1 = null;
                    try
                    {
                        // Only widths below 150 or above 500 are changed; a width of 150 to 500
                        // leaves image1 null, so base64 and byteArr come back unchanged. For
                        // example a 100-pixel-wide photo is enlarged 1.5 times to 150, and an
                        // 800-pixel-wide one is scaled to 500.
                        if (image.Size.Width < 150)
                        {
                            image1 = Imresize(image, 1.5);
                        }
                        else if (image.Size.Width > 500)
                        {
                            // ZoomImage disposes the Bitmap passed to it when it succeeds.
                            image1 = ZoomImage(image);
                        }


                        if (image1 != null)
                        {
                            // Re-encodes the resized image as JPEG so both the byte array and the
                            // Base64 string describe the new image.
                            System.IO.MemoryStream ms = new System.IO.MemoryStream();
                            image1.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                            byteArr = new byte[ms.Length];
                            ms.Position = 0;
                            ms.Read(byteArr, 0, (int)ms.Length);
                            ms.Close();
                            ms.Dispose();
                            // base64 is replaced only after byteArr is fully filled, so both
                            // outputs stay consistent with each other.
                            base64 = Convert.ToBase64String(byteArr);
                            // Writes the resized JPEG to the second temporary file; the loaded
                            // Bitmap is only disposed, so this step just leaves a copy on disk.
                            System.Drawing.Bitmap saved = Base64StringToImage(base64, physicalPath, pathTemp);
                            if (saved != null) saved.Dispose();
                            image1.Dispose();

                        }
                    }
                    catch (Exception)
                    {
                    }


                    image.Dispose();
                }
            }
            catch (Exception ex)
            {
            }
            finally
            {
            }

        }

        /// <summary>图片大小调整
        /// Zoom the picture to 500 size;
        /// </summary>
        /// <param name="sourImage"></param>
        /// <returns></returns>
        public static System.Drawing.Bitmap ZoomImage(System.Drawing.Image sourImage)
        {

            // A target height of 0 makes the other overload derive the height from the aspect
            // ratio, so a wide image comes out 500 pixels wide at its original proportions.
            return ZoomImage(sourImage, 0, 500);
        }
        /// <summary>
        /// 方法 Imresize 简易调整图像大小。 
        /// 参数1 Image 原图像 ，times 放大倍数（小于1，则为缩小） 。
        /// 返回调整后图像   
        /// </summary>
        /// <param name="Image"></param>
        /// <param name="times"></param>
        /// <returns></returns>
        public static System.Drawing.Bitmap Imresize(System.Drawing.Bitmap Image, double times)
        {
            // 取得图片大小   
            int Width = Image.Width;
            // Nearest-neighbour scaling: each output pixel copies the nearest source pixel, with
            // no smoothing.
            int Height = Image.Height;
            // 新的图片大小: 老图片大小乘修改倍数   
            int newWidth = (int)Math.Round(Width * times);
            // Rounding gives the output size; for example a 100x120 image with times 1.5 becomes
            // 150x180.
            int newHeight = (int)Math.Round(Height * times);
            //  creat new Bitmap   
            System.Drawing.Bitmap NewImage = new System.Drawing.Bitmap(newWidth, newHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb);

            // GetPixel and SetPixel are called once per output pixel, so cost grows with the
            // output area.
            for (int i = 0; i < newHeight; i++)
            {


                for (int j = 0; j < newWidth; j++)
                {
                    // 获得的原图片像素坐标   
                    int newj = (int)Math.Round(j * (1 / times));
                    // Maps the output coordinate back to the source, e.g. with times 1.5 output
                    // column 149 maps to round(99.33) = 99.
                    int newi = (int)Math.Round(i * (1 / times));

                    // Rounding can point one past the last source column or row, so both
                    // coordinates are clamped to the image edge.
                    if (newj > Width - 1)
                    {
                        newj = Width - 1;
                    }

                    if (newi > Height - 1)
                    {
                        newi = Height - 1;
                    }

                    NewImage.SetPixel(j, i, Image.GetPixel(newj, newi));// 将颜色放在新图片坐标中   
                }
            }
            // The result is always 24 bits per pixel RGB, so any transparency in the source is
            // lost.
            return NewImage;
        }

        /// <summary>
        /// 按比例缩放
        /// </summary>
        /// <param name="sourImage"></param>
        /// <param name="destHeight"></param>
        /// <param name="destWidth"></param>
        /// <returns></returns>
        public static System.Drawing.Bitmap ZoomImage(System.Drawing.Image sourImage, int destHeight, int destWidth)  //按比例缩放      
        {
            // Any failure returns the original image cast to Bitmap, which is null when the source
            // was not a Bitmap.
            try
            {
                System.Drawing.Image imgSource = sourImage;
                int sW = 0, sH = 0;
                // 按比例缩放           
                int sWidth = imgSource.Width;
                int sHeight = imgSource.Height;

                // Width is checked first: a source wider than destWidth is fitted to that width
                // and its height follows the ratio, e.g. 800x600 with destWidth 500 gives 500x375.
                if (sWidth > destWidth)
                {
                    sW = destWidth;
                    sH = (destWidth * sHeight) / sWidth;
                }
                else if (sHeight > destHeight)
                {
                    sH = destHeight;
                    sW = (sWidth * destHeight) / sHeight;
                }
                else
                {
                    // A source that fits both limits keeps its own size.
                    sW = sWidth;
                    sH = sHeight;
                }

                // A zero destination dimension takes the fitted size, so ZoomImage(img, 0, 500) on
                // an 800x600 image makes a 500x375 canvas rather than a fixed box.
                if (destHeight == 0) destHeight = sH;
                if (destWidth == 0) destWidth = sW;

                // The canvas is destWidth by destHeight and the fitted image is centred in it; any
                // margin stays transparent from the Clear below.
                System.Drawing.Bitmap outBmp = new System.Drawing.Bitmap(destWidth, destHeight);
                System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(outBmp);
                g.Clear(System.Drawing.Color.Transparent);

                // 设置画布的描绘质量         
                g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                // The source rectangle covers the whole image, so the fitted rectangle receives a
                // full scaled copy.
                g.DrawImage(imgSource, new System.Drawing.Rectangle((destWidth - sW) / 2, (destHeight - sH) / 2, sW, sH), 0, 0, imgSource.Width, imgSource.Height, System.Drawing.GraphicsUnit.Pixel);
                g.Dispose();

                // 以下代码为保存图片时，设置压缩质量     
                System.Drawing.Imaging.EncoderParameters encoderParams = new System.Drawing.Imaging.EncoderParameters();
                long[] quality = new long[1];
                quality[0] = 100;

                System.Drawing.Imaging.EncoderParameter encoderParam = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);

                encoderParams.Param[0] = encoderParam;

                // The source is disposed on success, so callers must not use sourImage after this
                // returns.
                imgSource.Dispose();
                return outBmp;
            }
            catch
            {
                return sourImage as System.Drawing.Bitmap;
            }
        }
        public static SqlParameter[] DictionaryToParas(Dictionary<string, string> fieldValue, bool add, out string sql)
        {
            SqlParameter[] ps = new SqlParameter[fieldValue.Count];
            int index = 0;
            if (add)
            {
                StringBuilder field = new StringBuilder();
                StringBuilder value = new StringBuilder();
                foreach (KeyValuePair<string, string> kv in fieldValue)
                {
                    field.Append(',').Append(kv.Key);
                    value.Append(",@").Append(kv.Key);
                    ps[index++] = new SqlParameter("@" + kv.Key, kv.Value);
                }
                // Remove(0, 1) strips the leading comma that every Append added.
                sql = string.Format("({0}) VALUES ({1})", field.Remove(0, 1).ToString(), value.Remove(0, 1).ToString());
            }
            else
            {
                StringBuilder build = new StringBuilder("SET ");
                foreach (KeyValuePair<string, string> kv in fieldValue)
                {
                    build.AppendFormat("{0}=@{0},", kv.Key);
                    ps[index++] = new SqlParameter("@" + kv.Key, kv.Value);
                }
                // Drops the trailing comma left after the last "col=@col,".
                sql = build.Remove(build.Length - 1, 1).ToString();
            }
            return ps;
        }
        /// <summary>
        /// Builds one composite format string from the column names and fills it per row, so every
        /// value is written as a JSON string, whatever its column type.
        /// </summary>
        public static string getJsonStr(DataTable dt)
        {
            StringBuilder json = new StringBuilder();
            string rowFormat = string.Empty;          

            StringBuilder colBuilder = new StringBuilder();
            // Braces are doubled because the string later passes through AppendFormat; "{{"
            // becomes a literal "{". With columns A and B the template is {{
            // "A":"{0}","B":"{1}"}}, which formats to { "A":"v0","B":"v1"},.
            colBuilder.Append("{{ ");
            int i;
            for (i = 0; i <= dt.Columns.Count - 1; i++)
            {
                // Column names are inserted unescaped; a name containing a quote or brace would
                // break the template.
                colBuilder.Append("\"" + dt.Columns[i].ColumnName + "\"").Append(":\"{").Append(i).Append("}\",");
            }

            // Replaces the last comma with the closing brace plus a comma that separates rows.
            colBuilder.Remove(colBuilder.Length - 1, 1).Append("}},");
            rowFormat = colBuilder.ToString();

            json.Append("[ ");
            string fieldVal = "";
            object[] paramArr = null;
            foreach (DataRow row in dt.Rows)
            {
                paramArr = new object[row.ItemArray.Length];
                for (i = 0; i < row.ItemArray.Length; i++)
                {
                    // DBNull becomes an empty string and surrounding whitespace is trimmed before
                    // escaping.
                    fieldVal = row.ItemArray[i].ToString().Trim();

                    if (fieldVal.Contains("\\"))
                    {
                        // Backslashes are doubled so they survive as literal backslashes inside
                        // the JSON string.
                        fieldVal = fieldVal.Replace("\\", "\\\\");
                    }
                    if (fieldVal.Contains("'"))
                    {
                        // Single and double quotes are removed rather than escaped, so values
                        // containing them are changed in the output.
                        fieldVal = fieldVal.Replace("'", "");
                    }
                    if (fieldVal.Contains("\""))
                    {
                        fieldVal = fieldVal.Replace("\"", "");
                    }

                    //去除回车换行项目                
                    fieldVal = Regex.Replace(fieldVal, @"[\n\r]", "");


                    paramArr[i] = fieldVal;
                }
                // The values are format arguments, not part of the format, so braces inside a
                // value are copied as is.
                json.AppendFormat(rowFormat, paramArr);
            }

            // Removes the trailing comma after the last row; with no rows it removes the space
            // after "[", so an empty table gives "[]".
            json.Remove(json.Length - 1, 1).Append("]");
            return json.ToString();
        }

        public static System.Drawing.Image ReturnPhoto(byte[] streamByte)
        {
            // The stream is left open because an Image made by Image.FromStream needs its stream
            // for the image's whole lifetime.
            MemoryStream ms = new MemoryStream(streamByte);
            System.Drawing.Image returnImage = System.Drawing.Image.FromStream(ms);//convert byte to image
            return returnImage;
        }

        public static byte[] GetPictureData(string imagepath)
        {
            using (FileStream fs = new FileStream(imagepath, FileMode.Open, FileAccess.Read))
            {
                byte[] byData = new byte[fs.Length];

                // A single Read is assumed to fill the whole buffer sized from the file length.
                fs.Read(byData, 0, byData.Length);

                return byData;
            }
        }

        public static byte[] PhotoImageInsert(System.Drawing.Image imgPhoto)
        {
            MemoryStream mstream = new MemoryStream();
            // Encodes as BMP, so the returned bytes are uncompressed and much larger than a JPEG
            // of the same picture.
            imgPhoto.Save(mstream, System.Drawing.Imaging.ImageFormat.Bmp);
            byte[] byData = new byte[mstream.Length];
            mstream.Position = 0;
            mstream.Read(byData, 0, byData.Length);
            mstream.Close();
            mstream.Dispose();
            return byData;
        }

        /// <summary>
        /// 图片的路径转为Base64
        /// </summary>
        /// <param name="imagefile">图片路径</param>
        /// <returns>返回值 : 为Base64</returns>
        public static string GetBase64FromImage(string imagefile)
        {
            // Returns an empty string on any failure, such as a missing or unreadable file.
            string strbaser64 = "";
            try
            {

                System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(imagefile);

                // 创建流对象
                System.IO.MemoryStream objMemStream = new System.IO.MemoryStream();
                bmp.Save(objMemStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                // Disposing the Bitmap releases the lock it holds on the source file.
                bmp.Dispose();

                // 获得二进制数组
                byte[] bt = new byte[objMemStream.Length];
                objMemStream.Position = 0;
                // 将当前流的所有内容都写入到字节数组bt中
                objMemStream.Read(bt, 0, (int)objMemStream.Length);
                objMemStream.Close();
                objMemStream.Dispose();
                // 将字节数组转换成Base64编码字符串
                strbaser64 = Convert.ToBase64String(bt);
            }
            catch (Exception)
            {
            }
            return strbaser64;
        }


        /// <summary>
        /// 转换图片格式
        /// </summary>
        /// <param name="strbase64">原图片格式base64格式</param>
        /// <param name="path">图片保存路径 不存在会自动创建</param>
        /// <returns></returns>
        public static System.Drawing.Bitmap Base64StringToImage(string strbase64, string physicalPath, string path)
        {
            try
            {
                // The folder is created before the write so the FileStream below does not fail on
                // a missing directory.
                if (!Directory.Exists(physicalPath))
                {
                    Directory.CreateDirectory(physicalPath);
                }

                byte[] arr = Convert.FromBase64String(strbase64);
                // OpenOrCreate writes over an existing file from its start without truncating it.
                FileStream fileStream = new FileStream(path, FileMode.OpenOrCreate);
                BinaryWriter binaryWriter = new BinaryWriter(fileStream);
                binaryWriter.Write(arr);
                binaryWriter.Close();
                fileStream.Close();
                binaryWriter = null;
                fileStream.Dispose();
                //创建一个新的位图
                System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(path);

                return bmp;
            }
            catch (Exception)
            {
                // Null covers invalid Base64, file errors and undecodable image data alike.
                return null;
            }
        }


        /// <summary>
        /// 判断是否默认的图片
        /// </summary>
        /// <param name="imagefile"></param>
        /// <returns></returns>
        public static bool GetImageIsDefault(string imagefile)
        {
            try
            {
                System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(imagefile);
                int width = bmp.Size.Width;
                int height = bmp.Size.Height;
                System.IO.FileInfo FileInfo = new System.IO.FileInfo(imagefile);
                double len = System.Convert.ToDouble(FileInfo.Length);
                // File size in kilobytes rounded to two places, e.g. 2892 bytes gives 2.82.
                double KB = Math.Round((len / 1024), 2);
                bmp.Dispose();
                // True only for a 120x150 image whose rounded size is exactly 2.82 or 2.83 KB; any
                // other size, or any load failure, gives false.
                if (width == 120 && height == 150 && (KB == 2.82 || KB == 2.83))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 把字节数组转换为16进制字符串 
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static string ToHexString(byte[] bytes)
        {
            // A null array gives an empty string rather than null.
            string hexString = string.Empty;
            if (bytes != null)
            {
                StringBuilder strB = new StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    // X2 writes each byte as two upper-case hex digits, e.g. bytes 0x0A, 0xFF
                    // become "0AFF".
                    strB.Append(bytes[i].ToString("X2"));
                }
                hexString = strB.ToString();
            }
            return hexString;
        }




        /// <summary>
        /// 返回生成文件的路径地址 保存为base64
        /// </summary>
        /// <param name="Shenfenzheng"></param>
        /// <param name="Name"></param>
        /// <param name="img"></param>
        /// <returns></returns>
        public static string Base64GenImagePath_Watermark(string Shenfenzheng, string Name, System.Drawing.Image img, string fileName, string time, string InoutName)
        {
            // Stamps the time at the bottom and the Shenfenzheng and Name at the top, saves the
            // result as a JPEG and returns that file's Base64. Any failure, including a time that
            // DateTime.Parse rejects, returns an empty string.
            string savePath = "";
            string base64 = "";

            try
            {
                DateTime _date = DateTime.Parse(time);
                string yyyyMMddstring = _date.ToString("yyyyMMdd");
                // Output goes into a per-day folder named after the parsed time, e.g.
                // Watermark\20200101, so one day's files sit together.
                savePath = GetRootPath() + "/Watermark" + "/" + yyyyMMddstring;
                if (!Directory.Exists(savePath))
                {
                    Directory.CreateDirectory(savePath);
                }
                savePath += string.Format("\\{0}.JPEG", fileName);
                

                string externName = ".jpg";
                //透明度
                int opacity = 255;
                //字体大小


                int fontSize = 12;
                string tiim = "";

                // InoutName "1" appends 进 and "2" appends 出 to the time text; any other value
                // leaves the time alone.
                if (InoutName == "1")
                    tiim = "进";
                else if (InoutName == "2")
                    tiim = "出";
                System.Drawing.Image finalImg = null;
                System.Drawing.Image tempImgAddText = null;

                // Both branches make the same call; only the time text differs, and that is set
                // just above.
                if (tiim != "")
                {
                    time = time + " " + tiim;
                    tempImgAddText = AddTextToImg(img, false, time, fontSize, 30.0f, opacity, externName);

                }
                else
                {
                    // The bottom band is 30 pixels high for the time line.
                    tempImgAddText = AddTextToImg(img, false, time, fontSize, 30.0f, opacity, externName);

                }
                // The second pass draws on the already-stamped image, giving an 18-pixel band
                // across the top holding the two values separated by two spaces.
                finalImg = AddTextToImg(tempImgAddText, true, string.Format("{0}  {1}", Shenfenzheng, Name), fontSize, 18.0f, opacity, externName);

                finalImg.Save(savePath, System.Drawing.Imaging.ImageFormat.Jpeg);
                // The caller's image is disposed here on success, so it must not be used after
                // this call.
                img.Dispose();
                tempImgAddText.Dispose();
                finalImg.Dispose();

                // The Base64 is read back from the saved file, so it reflects the JPEG as written
                // to disk.
                base64 = GetBase64FromImage(savePath);
            }
            catch (Exception)
            {
                base64 = "";
            }
            finally
            {

            }


            return base64;
        }

        /// <summary>
        /// Same result as the Image overload, except the source image is decoded from Base64 here
        /// and disposed after use.
        /// </summary>
        public static string Base64GenImagePath_Watermark(string Shenfenzheng, string Name, string imageData, string fileName, string time, string InoutName)
        {
            string savePath = "";
            string base64 = "";

            try
            {
                DateTime _date = DateTime.Parse(time);
                string yyyyMMddstring = _date.ToString("yyyyMMdd");
                savePath = GetRootPath() + "/Watermark" + "/" + yyyyMMddstring;
                if (!Directory.Exists(savePath))
                {
                    Directory.CreateDirectory(savePath);
                }
                savePath += string.Format("\\{0}.JPEG", fileName);
                byte[] arr = Convert.FromBase64String(imageData);
                // The stream is not disposed because the Image decoded from it needs the stream
                // while it is in use.
                MemoryStream ms = new MemoryStream(arr);
                System.Drawing.Image img = System.Drawing.Image.FromStream(ms);

                string externName = ".jpg";
                //透明度
                int opacity = 255;
                //字体大小


                int fontSize = 12;
                string tiim = "";

                if (InoutName == "1")
                    tiim = "进";
                else if (InoutName == "2")
                    tiim = "出";
                System.Drawing.Image finalImg = null;
                System.Drawing.Image tempImgAddText = null;
                if (tiim != "")
                {
                    time = time + " " + tiim;
                    tempImgAddText = AddTextToImg(img, false, time, fontSize, 30.0f, opacity, externName);

                }
                else
                {
                    tempImgAddText = AddTextToImg(img, false, time, fontSize, 30.0f, opacity, externName);

                }
                finalImg = AddTextToImg(tempImgAddText, true, string.Format("{0}  {1}", Shenfenzheng, Name), fontSize, 18.0f, opacity, externName);

                finalImg.Save(savePath, System.Drawing.Imaging.ImageFormat.Jpeg);
                img.Dispose();
                tempImgAddText.Dispose();
                finalImg.Dispose();

                base64 = GetBase64FromImage(savePath);
            }
            catch (Exception)
            {
                base64 = "";
            }
            finally
            {

            }
            return base64;
        }
        /// <summary>
        /// 往图片上写真实文字  
        /// </summary>
        /// <param name="image">Image 对象</param>
        /// <returns></returns>
        public static System.Drawing.Image AddTextToImg(System.Drawing.Image image, bool isTop, string text, float fontSize, float rectHeght, int opacity, string externName)        //往图片上加文字
        {
            // Draws on a copy, so the input image is left untouched and is not disposed here.
            System.Drawing.Bitmap bmpFinish = new System.Drawing.Bitmap(image, image.Width, image.Height);
            System.Drawing.Graphics gFinish;
            gFinish = System.Drawing.Graphics.FromImage(bmpFinish);
            //设置字体，1.3倍
            float hangshu = 1.3f;
            float toplengh = (text.Length * fontSize) / hangshu;
            float toptop = fontSize - 7;
            System.Drawing.RectangleF rectFinish;
            // For the bottom band the rectangle starts rectHeght above the bottom edge and runs
            // past it; the overflow is clipped, e.g. a 640x480 image with rectHeght 30 gets a
            // black band from y=450 down.
            rectFinish = new System.Drawing.RectangleF(0, image.Height - rectHeght, image.Width, image.Height);
            if (isTop)
            {
                rectFinish = new System.Drawing.RectangleF(0, 0, image.Width, rectHeght);
            }
            else
            {
                rectFinish = new System.Drawing.RectangleF(0, image.Height - rectHeght, image.Width, image.Height);
            }
            // The band is filled solid black under the text so the text stays readable on any
            // background.
            gFinish.FillRectangle(new System.Drawing.SolidBrush(System.Drawing.Color.Black), rectFinish);

            var fontFinish = new System.Drawing.Font("宋体", fontSize, System.Drawing.FontStyle.Bold);
            var colorFinish = System.Drawing.Color.White;
            // opacity is the alpha of the white text, 0 to 255; 255 is fully opaque.
            System.Drawing.Brush fontcolorbrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(opacity, colorFinish));
            gFinish.DrawString(text, fontFinish, fontcolorbrush, rectFinish);
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            // The extension chooses the encoder for the in-memory copy; any value other than .gif
            // or .png is encoded as JPEG.
            switch (externName)
            {
                case ".jpg":
                    bmpFinish.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                    break;
                case ".gif":
                    bmpFinish.Save(ms, System.Drawing.Imaging.ImageFormat.Gif);
                    break;
                case ".png":
                    bmpFinish.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    break;
                default:
                    bmpFinish.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                    break;
            }
            System.Drawing.Image img;
            // Reloading from the encoded stream makes the returned image independent of bmpFinish,
            // which is disposed next; the stream stays open for the returned image.
            img = System.Drawing.Image.FromStream(ms);
            gFinish.Dispose();
            bmpFinish.Dispose();
            return img;
        }

        /// <summary>
        /// 图片水印
        /// </summary>
        /// <param name="image">原图片</param>
        /// <param name="watermark">水印图</param>
        /// <returns>带有水印的图片</returns>
        public static System.Drawing.Image AddImgToImg(System.Drawing.Image image, System.Drawing.Image watermark, float rectX, float rectY, float opacity, string externName)
        {
            // Draws on a copy of the base image, so neither input image is disposed here.
            System.Drawing.Bitmap bmpFinish = new System.Drawing.Bitmap(image, image.Width, image.Height);
            System.Drawing.Graphics gFinish;
            gFinish = System.Drawing.Graphics.FromImage(bmpFinish);
            float w = watermark.Width + 10;
            float h = watermark.Height + 10;
            // rectX and rectY give the bottom-right corner of the watermark box, which is 10
            // pixels larger than the watermark in each direction; e.g. a 100x40 watermark at (640,
            // 480) is drawn into (530, 430, 110, 50), stretched to fit.
            System.Drawing.RectangleF rectFinish = new System.Drawing.RectangleF(rectX - w, rectY - h, w, h);
            // The watermark is first redrawn with its alpha scaled by opacity, where 0 to 1 is the
            // useful range.
            System.Drawing.Bitmap b = ChangeOpacity(watermark, opacity);
            gFinish.DrawImage(b, rectFinish);
            b.Dispose();
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            switch (externName)
            {
                case ".jpg":
                    bmpFinish.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                    break;
                case ".gif":
                    bmpFinish.Save(ms, System.Drawing.Imaging.ImageFormat.Gif);
                    break;
                case ".png":
                    bmpFinish.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    break;
                default:
                    bmpFinish.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                    break;
            }
            System.Drawing.Image img;
            // Reloaded from the encoded stream so the result outlives bmpFinish, which is disposed
            // next.
            img = System.Drawing.Image.FromStream(ms);
            gFinish.Dispose();
            bmpFinish.Dispose();
            return img;
        }


        /// <summary>
        /// 改变图片透明度算法
        /// </summary>
        /// <param name="img">原图片</param>
        /// <param name="opacityvalue">透明度</param>
        /// <returns></returns>
        public static System.Drawing.Bitmap ChangeOpacity(System.Drawing.Image img, float opacityvalue)
        {
            // Identity colour matrix except the alpha entry, so colours are kept and each pixel's
            // alpha is multiplied by opacityvalue; 0.5 halves it.
            float[][] nArray ={ 
                              new float[] {1, 0, 0, 0, 0},
                              new float[] {0, 1, 0, 0, 0},
                              new float[] {0, 0, 1, 0, 0},
                              new float[] {0, 0, 0, opacityvalue, 0}, 
                              new float[] {0, 0, 0, 0, 1}
                              };

            System.Drawing.Imaging.ColorMatrix matrix = new System.Drawing.Imaging.ColorMatrix(nArray);
            System.Drawing.Imaging.ImageAttributes attributes = new System.Drawing.Imaging.ImageAttributes();
            attributes.SetColorMatrix(matrix, System.Drawing.Imaging.ColorMatrixFlag.Default, System.Drawing.Imaging.ColorAdjustType.Bitmap);
            System.Drawing.Image srcImage = img;
            // The new Bitmap has the default 32-bit ARGB format, so the scaled alpha is kept; the
            // source image is not disposed.
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(srcImage.Width, srcImage.Height);
            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp);
            g.DrawImage(srcImage, new System.Drawing.Rectangle(0, 0, srcImage.Width, srcImage.Height), 0, 0, srcImage.Width, srcImage.Height, System.Drawing.GraphicsUnit.Pixel, attributes);
            g.Dispose();
            return bmp;
        }


        /// <summary>
        /// 3DES加密 ECB模式
        /// </summary>
        /// <param name="source">加密串</param>
        /// <param name="DESKey">加密key</param>
        /// <returns></returns>
        public static string Encode(string source, string DESKey)
        {
            // The key is the UTF-8 bytes of DESKey and must be 16 or 24 bytes for TripleDES,
            // otherwise setting Key throws. ECB needs no IV, so equal plaintexts always give equal
            // ciphertexts.
            ICryptoTransform transform = (new TripleDESCryptoServiceProvider { Key = Encoding.UTF8.GetBytes(DESKey), Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 }).CreateEncryptor();
            byte[] plainContent = Encoding.UTF8.GetBytes(source);

            return Convert.ToBase64String(transform.TransformFinalBlock(plainContent, 0, plainContent.Length));
        }

        /// <summary>
        /// 3DES解密 ECB方式
        /// </summary>
        /// <param name="source">已加密串</param>
        /// <param name="DESKey">加密key</param>
        /// <returns></returns>
        public static string Decode(string source, string DESKey)
        {
            // A '+' in Base64 becomes a space after URL decoding, so spaces are turned back into
            // '+' before decoding.
            source = source.Replace(" ", "+");

            // Padding is not set, so the provider's default PKCS7 applies, matching Encode.
            ICryptoTransform transform = (new TripleDESCryptoServiceProvider { Key = Encoding.UTF8.GetBytes(DESKey), Mode = CipherMode.ECB }).CreateDecryptor();
            string uncryptoSting = "";
            try
            {
                byte[] encryptedContent = Convert.FromBase64String(source);
                uncryptoSting = Encoding.UTF8.GetString(transform.TransformFinalBlock(encryptedContent, 0, encryptedContent.Length));
            }
            catch (Exception ex)
            {
                // Bad Base64, a wrong key or bad padding all surface as this single exception,
                // with the cause kept as the inner exception.
                throw new Exception("The Key or Mode is wrong!", ex);
            }
            return uncryptoSting;
        }

        /// <summary>
        /// 获取时间戳（秒）
        /// </summary>
        /// <returns></returns>
        public static string GetTimeStamp()
        {
            // Whole seconds since the Unix epoch in UTC; Convert.ToInt64 rounds the fractional
            // seconds to the nearest whole number rather than truncating.
            return Convert.ToInt64((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalSeconds).ToString();
        }



        /// <summary>    
        /// 时间戳转为C#格式时间    
        /// </summary>    
        /// <param name="utc"></param>    
        /// <returns></returns>    
        public static DateTime TicksToDate(long utc)
        {
            // Javascript使用的时间日期格式是自1970年1月1日零点整到现在的毫秒数，所以需要将1970年 1月1日0点0分0秒加上参数中的时间戳。    
            System.DateTime time = System.TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1));
            // The epoch is treated as UTC and converted to local time before the milliseconds are
            // added, so in a UTC+8 zone an input of 0 gives 1970-01-01 08:00.
            time = time.AddMilliseconds(utc);
            return time;
        }

        public static string getParamSrc(Dictionary<string, string> paramsMap)
        {

            // Pairs are sorted by key, so the output does not depend on insertion order, e.g.
            // {b:2, a:1} gives "a=1&b=2".
            var vDic = from objDic in paramsMap orderby objDic.Key select objDic; StringBuilder str = new StringBuilder(); 

            foreach (var item in vDic) { 

                string key = item.Key; string val = item.Value;

                // Keys and values are not URL-encoded, so an '&' or '=' inside a value changes how
                // the string splits.
                str.Append(key + "=" + val + "&"); 
            } 

            // Drops the final '&'; an empty dictionary makes Substring get a length of -1 and
            // throw.
            string strParams = str.ToString().Substring(0, str.ToString().Length - 1); 

            return strParams; 
        }

        /// <summary>
        /// DES解密
        /// </summary>
        /// <param name="pToDecrypt">需要解密的字符</param>
        /// <param name="sKey">密钥</param>
        /// <returns></returns>
        public static string MD5Decrypt(string pToDecrypt, string sKey)
        {
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            // Input is a hex string; each pair of characters becomes one byte, and a trailing odd
            // character is ignored.
            byte[] inputByteArray = new byte[pToDecrypt.Length / 2];
            int x = 0;
            for (; x < pToDecrypt.Length / 2; x++)
            {
                int i = Convert.ToInt32(pToDecrypt.Substring(x * 2, 2), 16);
                inputByteArray[x] = (byte)i;
            }

            // Key and IV are both the ASCII bytes of sKey, which must be exactly 8 bytes for DES,
            // otherwise setting Key throws.
            des.Key = ASCIIEncoding.ASCII.GetBytes(sKey);
            des.IV = ASCIIEncoding.ASCII.GetBytes(sKey);
            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(), CryptoStreamMode.Write);
            cs.Write(inputByteArray, 0, inputByteArray.Length);
            // FlushFinalBlock processes the final block and checks its padding before the buffer
            // is read.
            cs.FlushFinalBlock();
            // The plaintext bytes are decoded with the system's default code page, not UTF-8.
            return System.Text.Encoding.Default.GetString(ms.ToArray());


        }

        /// <summary>
        /// post请求
        /// </summary>
        /// <param name="url"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static string HttpPost(string url, string data)
        {
            try
            {
                // Sends data as a UTF-8 JSON body and returns the whole response body as text.
                HttpWebRequest req = WebRequest.Create(url) as System.Net.HttpWebRequest;
                req.Method = "POST";
                req.ContentType = "application/json;charset=UTF-8";
                byte[] bytKey = Encoding.UTF8.GetBytes(data);
                // ContentLength is set from the encoded byte count, not the character count, so
                // non-ASCII text is sent in full.
                req.ContentLength = bytKey.Length;
                Stream stream = req.GetRequestStream();
                stream.Write(bytKey, 0, bytKey.Length);
                stream.Close();
                var response = req.GetResponse();
                var stream2 = response.GetResponseStream();
                var reader = new StreamReader(stream2, Encoding.UTF8);
                var resutl = reader.ReadToEnd();
                reader.Close();
                stream2.Close();
                response.Close();
                return resutl;
            }
            catch (Exception ex)
            {
                // Any failure, including an HTTP error status that makes GetResponse throw, gives
                // an empty string, so callers cannot tell an error from an empty body.
                return "";
            }
            finally
            {
            }
        }

        #region


        /// <summary>
        /// Splits sn by character position: the 1st, 3rd, 5th… characters form one string and the
        /// 2nd, 4th, 6th… the other. An odd dte picks the first, an even one the second; e.g. sn
        /// "ABCDEF" gives "ACE" for dte 7 and "BDF" for dte 8.
        /// </summary>
        private static string GenYFKey(int dte, string sn)
        {
            bool isRemdint = Convert.ToBoolean(dte % 2);  //false 为双数
            string s = "";
            string d = "";
            string result = "";
            for (int i = 0; i < sn.Length; i++)
            {
                if (Convert.ToBoolean((i + 1) % 2))
                {
                    d = d + sn[i].ToString();
                }
                else
                {
                    s = s + sn[i].ToString();
                }
            }

            if (isRemdint)
                result = d;
            else
                result = s;


            return result;

        }

        /// <summary>
        /// 校验遥发令牌
        /// </summary>
        /// <param name="headToken"></param>
        /// <returns>true  认证通过 false 认证失败</returns>
        public static bool ValidYFEncode(string headToken, string sn, ref string error)
        {
            bool result = false;
            try
            {
                // A non-empty configured PublicKey accepted as the whole token, ignoring case,
                // passes at once, with no date or signature check.
                if (!string.IsNullOrEmpty(PublicKey) && string.Equals(headToken, PublicKey, StringComparison.OrdinalIgnoreCase)) return true;//后台升级未生成key时使用设置YFPublicKey中的静态key
                // The token's first eight characters must be a yyyyMMdd date; a token that is
                // null, shorter than eight or not a valid date throws and is reported by the
                // catch.
                int currdate = int.Parse(headToken.Substring(0, 8));
                DateTime tokenDate = DateTime.ParseExact(headToken.Substring(0, 8), "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                string key = "";
                string sourceKey = "";
                // Only a date of today or yesterday on the local clock is accepted, which allows
                // for clock differences around midnight.
                if (tokenDate >= DateTime.Today.AddDays(-1) && tokenDate <= DateTime.Today)
                {
                    // The rest of the token after the date is the signature to compare.
                    sourceKey = headToken.Substring(8, headToken.Length - 8);
                    key = GenYFKey(currdate, sn);
                    // The expected signature is the MD5 of the key picked from sn by the date's
                    // parity, joined to sn; the comparison ignores case.
                    string targetValue = YFEncode(key, sn);
                    if (sourceKey.ToLower() == targetValue.ToLower())
                    {
                        result = true;
                    }
                    else
                    {
                        error = "令牌校验错误";
                    }

                }
                else
                {
                    error = "令牌日期部分有误";
                }
            }
            catch (Exception)
            {
                error = "令牌校验异常";
            }


            return result;
        }

        /// <summary>
        /// 是否遥发机
        /// </summary>
        /// <param name="sn">控制器sn号</param>
        /// <returns></returns>
        public static bool IsYuFan(string sn)
        {
            // True only for an sn of exactly 16 characters beginning with the fixed prefix; a null
            // sn throws.
            if (sn.Length == 16 && sn.StartsWith("84E0F42")) { return true; }
            else { return false; }
        }


        /// <summary>
        /// 遥发签名加密
        /// </summary>
        /// <param name="key"></param>
        /// <param name="source"></param>
        /// <returns></returns>
        public static string YFEncode(string key, string source)
        {
            // key and source are joined around a fixed string before hashing, so both sides must
            // use the same string for signatures to match.
            string val = string.Format("{0}SIGN_SALT_PLACEHOLDER{1}", key, source);
            MD5 mD5 = new MD5CryptoServiceProvider();
            byte[] bytes = mD5.ComputeHash(Encoding.UTF8.GetBytes(val));
            string str = BitConverter.ToString(bytes);
            // BitConverter writes upper-case hex pairs separated by dashes; removing them gives a
            // 32-character hex string.
            str = str.Replace("-", string.Empty);
            return str;
        }

        /// <summary>
        /// Plain MD5 of the UTF-8 text, as a 32-character upper-case hex string with no added
        /// string.
        /// </summary>
        public static string YFEncode(string targetValue)
        {
            MD5 mD5 = new MD5CryptoServiceProvider();
            byte[] bytes = mD5.ComputeHash(Encoding.UTF8.GetBytes(targetValue));
            string str = BitConverter.ToString(bytes);
            str = str.Replace("-", string.Empty);
            return str;
        }
        #endregion



        #region 删除三天以前的照片

        /// <summary>
        /// /删除三天以前的照片
        /// </summary>
        /// <param name="path"></param>
        public static void DeletePic(string path)
        {
            // Folders dated from 60 days ago up to 4 days ago are removed; today and the previous
            // three days are kept, and older folders are not visited.
            DateTime NewDate = DateTime.Today.AddDays(-3);
            DateTime OldDate = DateTime.Today.AddDays(-60);
            // The gap is 57 days, so the loop covers offsets 0 to 56 from the oldest date, the
            // last being 4 days before today.
            TimeSpan ts = new TimeSpan(NewDate.Ticks - OldDate.Ticks);
            int Days = ts.Days;
            string dpath = "";
            for (int i = 0; i < Days; i++)
            {
                try
                {
                    // Each folder is expected at path\yyyyMMdd; a missing one is skipped.
                    dpath = path + "\\" + OldDate.AddDays(i).ToString("yyyyMMdd");
                    if (System.IO.Directory.Exists(dpath))
                        System.IO.Directory.Delete(dpath, true);
                }
                catch (Exception)
                {
                    // A folder that cannot be deleted, e.g. because a file in it is open, is
                    // skipped so the rest are still processed.
                    continue;
                }

            }
        }
        #endregion


        #region 加密
        /// <summary>
        /// Both fields are public and static, so every caller in the process shares the same lock
        /// object and the same flag.
        /// </summary>
        public static class FileDeleteLock
        {
            public static object ObjLock = new object();
            public static bool Processing = false;
        }

        /// <summary>
        /// AES加密 ECB模式
        /// </summary>
        /// <param name="str">加密串</param>
        /// <param name="key">加密key</param>
        /// <returns></returns>
        public static string AesEncrypt(string str, string key)
        {

            // Null or empty input gives null, not an encrypted empty string.
            if (string.IsNullOrEmpty(str)) return null;
            Byte[] toEncryptArray = Encoding.UTF8.GetBytes(str);
            // RijndaelManaged keeps its default 128-bit block, which is AES; the UTF-8 key must be
            // 16, 24 or 32 bytes, otherwise setting Key throws.
            RijndaelManaged rm = new RijndaelManaged
            {
                Key = Encoding.UTF8.GetBytes(key),
                Mode = CipherMode.ECB,
                Padding = PaddingMode.PKCS7
            };
            ICryptoTransform cTransform = rm.CreateEncryptor();
            Byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
            // The ECB ciphertext is returned as Base64; identical plaintexts under the same key
            // give identical output.
            return Convert.ToBase64String(resultArray, 0, resultArray.Length);
        }


        #endregion 加密
    }
}
