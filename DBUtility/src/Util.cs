/*
 * Static helpers for a web application: building parameterized INSERT and UPDATE fragments from a
 * dictionary, turning a DataTable into JSON text or a typed list, converting images between files,
 * byte arrays and Base64, and writing uploaded images under ~/Resources/RsEmpPhoto. The
 * image-saving methods map a virtual folder to disk through HttpContext.Current, create the folder
 * if needed, decode and save the image, and return its path relative to the application root, so
 * they need a live HTTP request. Most of them catch every exception and return an empty string or
 * null, while GenImagePath with a byte array and CopyImagePath rethrow. It also holds 3DES and DES
 * string ciphers, a Unix timestamp, and a key-sorted parameter string. No changing state is
 * shared, so each method depends only on its arguments and the file system.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Web;
using System.IO;
using System.Drawing;
using System.Security.Cryptography;
using System.Text.RegularExpressions; 


namespace DBUtility
{
    /// <summary>
    /// Holds only constants and static methods with no mutable fields, so calls need no setup or
    /// fixed order beyond a current request for the methods that use HttpContext.Current.
    /// </summary>
    public static class Util
    {
        #region 常量
        public const string Emp_ZhenJian = "Emp_ZhenJian_";
        public const string Emp_Now = "Emp_Now";
        public const string Emp_BankZPhoto = "Emp_BankZPhoto";
        public const string Emp_ShenFenZPhoto_ = "Emp_ShenFenZPhoto_";
        public const string Emp_ShenFenFPhoto_ = "Emp_ShenFenFPhoto_";
        public const string Emp_Ht = "Emp_Ht_";
        public const string Emp_Ht_Pdf = "Emp_Ht_Pdf";
        public const string Emp_Zs = "Emp_Zs_";
        public const string Emp_Zs_Pdf = "Emp_Zs_Pdf_";
        public const string Emp_Jtc = "Emp_Jtc";
        public const string Emp_Jtc_Pdf = "Emp_Jtc_Pdf";
        public const string Emp_Tc = "Emp_Tc";
        public const string Emp_Tc_Pdf = "Emp_Tc_Pdf";
        public const string Emp_Zjz = "Emp_Zjz";
        public const string Emp_Zjz_Pdf = "Emp_Zjz_Pdf";
        public const string Emp_Hmd_Pdf = "Emp_Hmd_Pdf";
        #endregion
        /// <summary>
        /// Dictionary转换为Paras
        /// </summary>
        /// <param name="fieldValue">表单数据</param>
        /// <param name="add">true为拼接insert；false拼接update</param>
        /// <param name="sql">out:拼接的sql语句</param>
        /// <returns></returns>
        public static SqlParameter[] DictionaryToParas(Dictionary<string, string> fieldValue, bool add, out string sql)
        {
            // One parameter per entry, named "@" plus the key, so each key serves as both column
            // name and parameter name. For {Name:"A", Age:"3"} the insert branch yields
            // "(Name,Age) VALUES (@Name,@Age)" and the update branch "SET Name=@Name,Age=@Age";
            // the table name and any WHERE clause must be added around the returned text.
            SqlParameter[] para = new SqlParameter[fieldValue.Count];
            int i = 0;
            if (add)
            {
                StringBuilder field = new StringBuilder();
                StringBuilder value = new StringBuilder();
                foreach (KeyValuePair<string, string> fv in fieldValue)
                {
                    // Every key gets a leading comma and the first one is cut off afterwards; with
                    // an empty dictionary Remove(0, 1) on an empty builder throws
                    // ArgumentOutOfRangeException.
                    field.Append(',').Append(fv.Key);
                    value.Append(",@").Append(fv.Key);
                    para[i++] = new SqlParameter("@" + fv.Key, fv.Value);
                }
                sql = string.Format("({0}) VALUES ({1})", field.Remove(0, 1).ToString(), value.Remove(0, 1).ToString());
            }
            else
            {
                StringBuilder sb = new StringBuilder("SET ");
                foreach (KeyValuePair<string, string> fv in fieldValue)
                {
                    // Here the trailing comma after the last pair is removed instead, so an empty
                    // dictionary leaves just "SET" without an error.
                    sb.AppendFormat("{0}=@{0},", fv.Key);
                    para[i++] = new SqlParameter("@" + fv.Key, fv.Value);
                }
                sql = sb.Remove(sb.Length - 1, 1).ToString();
            }
            return para;
        }


        /// <summary>  
        /// 转成Json格式化数据  
        /// </summary>  
        /// <param name="dt">数据源</param>  
        /// <returns>Json格式化后的数据</returns>  
        public static string getJsonStr(DataTable dt)
        {
            StringBuilder strJson = new StringBuilder();

            string strResult = string.Empty;

            // 组装Json标题列  
            StringBuilder strHead = new StringBuilder();
            // A composite format template is built once from the column names and reused for each
            // row. For columns Id and Name it reads {{ "Id":"{0}","Name":"{1}"}}, where the
            // doubled braces turn into literal ones when formatted, so the row (5, Bob) becomes {
            // "Id":"5","Name":"Bob"} followed by a comma.
            strHead.Append("{{ ");
            for (int i = 0; i < dt.Columns.Count; i++)
            {
                strHead.Append("\"" + dt.Columns[i].ColumnName + "\"").Append(":\"{").Append(i).Append("}\",");
            }
            // Drops the comma after the last column pair before closing the object template.
            strHead.Remove(strHead.Length - 1, 1).Append("}},");
            strResult = strHead.ToString();

            strJson.Append("[ ");

            string str = "";
            object[] objStrs = null;
            // 组装Json数据  
            foreach (DataRow row in dt.Rows)
            {
                objStrs = new object[row.ItemArray.Length];
                for (int k = 0; k < row.ItemArray.Length; k++)
                {
                    // Every cell is written as a JSON string whatever its column type, after
                    // ToString and Trim; a DBNull cell becomes an empty string.
                    str = row.ItemArray[k].ToString().Trim();
                    // Backslashes are doubled, while single quotes, double quotes and line breaks
                    // are removed rather than escaped, so the text stays inside its quotes but
                    // loses those characters.
                    if (str.Contains(@"\"))
                    {
                        str = str.Replace(@"\", @"\\");
                    }
                    if (str.Contains("'"))
                    {
                        str = str.Replace("'", "");
                    }
                    if (str.Contains(@""""))
                    {
                        str = str.Replace(@"""", "");
                    }
                    str = Regex.Replace(str, @"[\n\r]", "");
                    objStrs[k] = str;
                }
                // Cell values are passed as format arguments, not placed in the template, so
                // braces inside data are copied unchanged.
                strJson.AppendFormat(strResult, objStrs);
            }
            // Removes the comma after the last object; with no rows it removes the space from "[
            // ", giving "[]".
            strJson.Remove(strJson.Length - 1, 1).Append("]");

            return strJson.ToString();
        }  

        /// <summary>  
        /// 二进制流转图片  
        /// </summary>  
        /// <param name="streamByte"></param>  
        /// <returns></returns>  
        public static Image ReturnPhoto(byte[] streamByte)
        {
            // The stream is left open because GDI+ may read from it for as long as the Image
            // exists; the caller owns the returned Image and should dispose it.
            MemoryStream ms = new MemoryStream(streamByte);
            Image img = Image.FromStream(ms);
            return img;
        }

        /// <summary>  
        /// 图片转化成二进制  
        /// </summary>  
        /// <param name="imagepath">图片的绝对路径</param>  
        /// <returns></returns>  
        public static byte[] GetPictureData(string imagepath)
        {
            // Reads the whole file into one array sized by the file length; the using block closes
            // the stream on return.
            using (FileStream fs = new FileStream(imagepath, FileMode.Open, FileAccess.Read))
            {
                byte[] byData = new byte[fs.Length];
                fs.Read(byData, 0, byData.Length);
                return byData;
            }
        }

        /// <summary>  
        /// 将Image转换成二进制流  
        /// </summary>  
        /// <param name="imgPhoto"></param>  
        /// <returns></returns>  
        public static byte[] PhotoImageInsert(Image imgPhoto)
        {
            MemoryStream mstream = new MemoryStream();
            //将Image转换成流数据，并保存为byte[]  
            imgPhoto.Save(mstream, System.Drawing.Imaging.ImageFormat.Bmp);
            byte[] byData = new Byte[mstream.Length];
            // Save leaves the position at the end of the stream, so it is rewound before the
            // encoded BMP bytes are copied out.
            mstream.Position = 0;
            mstream.Read(byData, 0, byData.Length);
            mstream.Close();

            return byData;
        }

        public static string GetBase64FromImage(string imagefile)
        {
            string strbaser64 = "";
            try
            {
                // Any format Bitmap can open is re-encoded as JPEG before Base64 encoding, so the
                // output is always JPEG data; a missing file or unreadable image returns an empty
                // string.
                System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(imagefile);
                System.IO.MemoryStream ms = new MemoryStream();
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                bmp.Dispose();
                byte[] arr = new byte[ms.Length];

                //图片转Base64  

                ms.Position = 0;
                ms.Read(arr, 0, (int)ms.Length);
                ms.Close();
                strbaser64 = Convert.ToBase64String(arr);
            }
            catch (Exception)
            {
                strbaser64 = "";
            }
            return strbaser64;
        }

        public static string GetBase64FromImageWeb(string Imagefile)
        {
            string strbaser64 = null;
            try
            {
                try
                {
                    // The virtual path is appended to the physical application root with forward
                    // slashes turned into backslashes, so Imagefile is read relative to that root.
                    // Any failure, including a null argument or no current request, returns null
                    // rather than the empty string GetBase64FromImage uses.
                    string AppPath = HttpContext.Current.Server.MapPath(HttpContext.Current.Request.ApplicationPath);
                    string path = AppPath + Imagefile.Replace("/", "\\");
                    Bitmap bmp = new System.Drawing.Bitmap(path);
                    MemoryStream ms = new MemoryStream();
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                    bmp.Dispose();
                    byte[] arr = new byte[ms.Length];

                    //图片转Base64  

                    ms.Position = 0;
                    ms.Read(arr, 0, (int)ms.Length);
                    ms.Close();
                    strbaser64 = Convert.ToBase64String(arr);
                }
                catch (Exception)
                {
                }
            }
            finally
            {

            }
            return strbaser64;
        }


        public static System.Drawing.Bitmap Base64StringToImage(string strbase64, string physicalPath, string path)
        {
            try
            {
                #region 将base64存储为图片（显示图片）
                // Only physicalPath is created here; path is written exactly as given, so its
                // folder must already exist or the write fails and null is returned.
                if (!Directory.Exists(physicalPath))
                {
                    Directory.CreateDirectory(physicalPath);
                }
                //解码
                byte[] bytes = Convert.FromBase64String(strbase64);
                //储存
                FileStream fs = new FileStream(path, FileMode.Create);
                // The FileStream was opened with FileMode.Create, so an existing file at path is
                // overwritten with the decoded bytes.
                BinaryWriter bw = new BinaryWriter(fs);
                bw.Write(bytes);
                bw.Close();
                fs.Close();
                bw = null;
                fs = null;
                // The Bitmap is loaded from the saved file, which GDI+ keeps locked until the
                // Bitmap is disposed; invalid Base64, data that is not an image, or any IO failure
                // returns null.
                Bitmap bmp = new System.Drawing.Bitmap(path);
                #endregion
                return bmp;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 解析客户端传来的Base64字符串转换为本地Image存储路径
        /// </summary>
        /// <param name="imageData"></param>
        /// <returns></returns>
        public static string Base64GenImagePath(int CompanyCode, string imageData, string fileName, string SN)
        {
            string imgPath = "";
            try
            {
                // Folder layout is RsEmpPhoto/{CompanyCode}/Face/{SN}, created on demand. With
                // CompanyCode 12, SN "A1" and fileName "p" the image is saved as PNG and
                // "Resources/RsEmpPhoto/12/Face/A1/p.png" is returned; any failure returns an
                // empty string.
                imgPath =
                    HttpContext.Current.Server.MapPath
                        ("~/Resources/RsEmpPhoto/" + CompanyCode.ToString()+ "/Face/"+ SN);
                if (!Directory.Exists(imgPath))
                {
                    Directory.CreateDirectory(imgPath);
                }
                imgPath += string.Format("\\{0}.png", fileName);

                byte[] buffer = Convert.FromBase64String(imageData);

                System.IO.MemoryStream ms = new System.IO.MemoryStream(buffer);
                // The decoded data is re-saved as PNG whatever format it arrived in, so the .png
                // extension matches the content.
                Image thumbnailImage = Image.FromStream(ms);
                thumbnailImage.Save(imgPath, System.Drawing.Imaging.ImageFormat.Png);
                thumbnailImage.Dispose();


                imgPath = string.Format("Resources/RsEmpPhoto/{0}/Face/" + SN + "/{1}.png", CompanyCode.ToString(), fileName);

            }
            catch (Exception)
            {
                imgPath = "";
            }
            finally
            {

            }
            return imgPath;
        }

        public static string Base64GenImagePath(string SN, string imageData, string fileName, string CompayCode)
        {
            string imgPath = "";
            try
            {
                // Same flow as the int overload, but the folder is
                // RsEmpPhoto/{CompayCode}/Record/{SN}/{yyyyMMdd} by server local date, so one
                // day's images share a folder; a call with an int first argument binds to the
                // other overload.
                string dateline = DateTime.Now.ToString("yyyyMMdd");
                imgPath = HttpContext.Current.Server.MapPath("~/Resources/RsEmpPhoto/" + CompayCode + "/Record/" + SN + "/" + dateline);
                if (!Directory.Exists(imgPath))
                {
                    Directory.CreateDirectory(imgPath);
                }
                imgPath += string.Format("\\{0}.png", fileName);

                byte[] buffer = Convert.FromBase64String(imageData);

                System.IO.MemoryStream ms = new System.IO.MemoryStream(buffer);
                Image thumbnailImage = Image.FromStream(ms);
                thumbnailImage.Save(imgPath, System.Drawing.Imaging.ImageFormat.Png);
                thumbnailImage.Dispose();


                // SN and CompayCode are concatenated into the format string itself, so only
                // dateline and fileName are placeholders.
                imgPath = string.Format("Resources/RsEmpPhoto/" + CompayCode + "/Record/" + SN + "/{0}/{1}.png", dateline, fileName);

            }
            catch (Exception)
            {
                imgPath = "";
            }
            finally
            {

            }
            return imgPath;
        }

        public static string Base64GenImagePathBlacklist(string SN, string imageData, string fileName, string CompayCode)
        {
            string imgPath = "";
            try
            {
                // Same as the Record overload but under a Blacklist folder, dated by server local
                // time.
                string dateline = DateTime.Now.ToString("yyyyMMdd");
                imgPath = HttpContext.Current.Server.MapPath("~/Resources/RsEmpPhoto/" + CompayCode + "/Blacklist/" + SN + "/" + dateline);
                if (!Directory.Exists(imgPath))
                {
                    Directory.CreateDirectory(imgPath);
                }
                imgPath += string.Format("\\{0}.png", fileName);

                byte[] buffer = Convert.FromBase64String(imageData);

                System.IO.MemoryStream ms = new System.IO.MemoryStream(buffer);
                Image thumbnailImage = Image.FromStream(ms);
                thumbnailImage.Save(imgPath, System.Drawing.Imaging.ImageFormat.Png);
                thumbnailImage.Dispose();


                imgPath = string.Format("Resources/RsEmpPhoto/" + CompayCode + "/Blacklist/" + SN + "/{0}/{1}.png", dateline, fileName);

            }
            catch (Exception)
            {
                imgPath = "";
            }
            finally
            {

            }
            return imgPath;
        }




        /// <summary>
        /// 解析客户端传来的Base64字符串转换为本地Image存储路径
        /// </summary>
        /// <param name="imageData"></param>
        /// <returns></returns>
        public static string Base64GenImagePath_Save(int DeptID, string imageData, string fileName)
        {
            string imgPath = "";
            try
            {
                imgPath =
                    HttpContext.Current.Server.MapPath
                        ("~/Resources/RsEmpPhoto/ParkingPhoto/" + DeptID.ToString());
                if (!Directory.Exists(imgPath))
                {
                    Directory.CreateDirectory(imgPath);
                }
                // Saved as JPEG under ParkingPhoto/{DeptID} with an upper-case .JPEG extension.
                imgPath += string.Format("\\{0}.JPEG", fileName);

                byte[] buffer = Convert.FromBase64String(imageData);

                System.IO.MemoryStream ms = new System.IO.MemoryStream(buffer);
                Image thumbnailImage = Image.FromStream(ms);
                thumbnailImage.Save(imgPath, System.Drawing.Imaging.ImageFormat.Jpeg);
                thumbnailImage.Dispose();


                string dbImgName = string.Format("Resources/RsEmpPhoto/ParkingPhoto/{0}/{1}.JPEG", DeptID.ToString(), fileName);
                // Returns both paths joined by '*', relative first: for DeptID 7 and fileName "c1"
                // that is "Resources/RsEmpPhoto/ParkingPhoto/7/c1.JPEG*" followed by the physical
                // path, so a caller can split on '*' to get each one.
                imgPath = dbImgName + "*" + imgPath;
            }
            catch (Exception)
            {
                imgPath = "";
            }
            finally
            {

            }
            return imgPath;
        }

        public static string Base64GenImagePath(string imageData, string fileName)
        {
            string imgPath = "";
            try
            {
                // Unlike the other overloads, no backslash is inserted before the file name, so it
                // is joined directly to whatever MapPath returns for this folder.
                imgPath = HttpContext.Current.Server.MapPath("~/Resources/RsEmpPhoto/");
                if (!Directory.Exists(imgPath))
                {
                    Directory.CreateDirectory(imgPath);
                }
                imgPath += string.Format("{0}.JPEG", fileName);

                byte[] buffer = Convert.FromBase64String(imageData);

                System.IO.MemoryStream ms = new System.IO.MemoryStream(buffer);
                Image thumbnailImage = Image.FromStream(ms);
                thumbnailImage.Save(imgPath, System.Drawing.Imaging.ImageFormat.Jpeg);
                thumbnailImage.Dispose();

                imgPath =
                    string.Format("Resources/RsEmpPhoto/{0}.JPEG", fileName);
            }
            catch (Exception)
            {
                imgPath = "";
            }
            finally
            {

            }
            return imgPath;
        }

        public static bool GetImageIsDefault(string imagefile)
        {
            try
            {

                // Matches one specific image: 120 by 150 pixels and a size that rounds to 2.82 or
                // 2.83 KB, roughly 2883 to 2903 bytes. For example 2890 bytes gives 2890 / 1024 =
                // 2.822, rounded to 2.82, so the result is true.
                Bitmap bmp = new System.Drawing.Bitmap(imagefile);
                int width = bmp.Size.Width;
                int height = bmp.Size.Height;

                FileInfo fi = new FileInfo(imagefile);
                double filesize = Convert.ToDouble(fi.Length);//文件大小参数
                double Size = Math.Round(filesize / 1024, 2);//文件大小          



                // Disposed before the checks so the file lock is released on both return paths; if
                // opening fails there is no Bitmap to release and the catch returns false.
                bmp.Dispose();

                //图片的高120，宽150，大小2.82KB，就判断此图片为手机硬件上传的默认图片，过滤掉数据库的保存
                if (width == 120 && height == 150 && (Size == 2.82 || Size == 2.83))
                {
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                return false;

            }
        }
        public static string ToHexString(byte[] bytes)
        {
            string hexString = string.Empty;
            // Null input gives an empty string; each byte becomes two upper-case hex digits, so
            // {0x0A, 0xFF} gives "0AFF".
            if (bytes != null)
            {
                StringBuilder strB = new StringBuilder();

                for (int i = 0; i < bytes.Length; i++)
                {
                    strB.Append(bytes[i].ToString("X2"));
                }
                hexString = strB.ToString();
            }
            return hexString;
        }

        public static string GenImagePath(int DeptID, string imageData, string fileName)
        {
            string imgPath = "";
            try
            {
                imgPath = HttpContext.Current.Server.MapPath("~/Resources/RsEmpPhoto/" + DeptID.ToString());
                if (!Directory.Exists(imgPath))
                {
                    Directory.CreateDirectory(imgPath);
                }
                imgPath += string.Format("\\{0}.JPEG", fileName);
                // The first two characters are skipped and the rest is read as hex pairs, so
                // "0x4142" becomes bytes 0x41 and 0x42. With an odd digit count the last digit is
                // ignored, and a non-hex pair throws FormatException, which like any failure makes
                // the method return an empty string.
                string str = imageData.Substring(2);
                byte[] buffer = new byte[str.Length / 2];
                for (int i = 0; i < str.Length / 2; i++) buffer[i] = Convert.ToByte(str.Substring(i * 2, 2), 16);

                System.IO.MemoryStream ms = new System.IO.MemoryStream(buffer);
                Image thumbnailImage = Image.FromStream(ms);
                thumbnailImage.Save(imgPath, System.Drawing.Imaging.ImageFormat.Jpeg);
                thumbnailImage.Dispose();
                imgPath = string.Format("Resources/RsEmpPhoto/{0}/{1}.JPEG", DeptID.ToString(), fileName);
            }
            catch (Exception)
            {
                imgPath = "";
            }
            finally
            {

            }
            return imgPath;
        }

        public static string GenImagePath(int DeptID, byte[] ByteData, string fileName)
        {
            string imgPath = "";

            try
            {
                string dbImgPath = HttpContext.Current.Server.MapPath("~/Resources/RsEmpPhoto/" + DeptID.ToString());
                if (!Directory.Exists(dbImgPath))
                {
                    Directory.CreateDirectory(dbImgPath);
                }
                imgPath = dbImgPath + string.Format("\\{0}.JPEG", fileName);

                // Writes the bytes unchanged without decoding them, so the .JPEG name does not
                // ensure JPEG content; FileMode.Create replaces an existing file, and unlike the
                // string overload any exception reaches the caller.
                FileStream fs = new FileStream(imgPath, FileMode.Create);
                BinaryWriter bw = new BinaryWriter(fs);
                bw.Write(ByteData);
                bw.Close();
                fs.Close();
                bw = null;
                fs = null;

                imgPath = string.Format("Resources/RsEmpPhoto/{0}/{1}.JPEG", DeptID.ToString(), fileName);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {

            }
            return imgPath;
        }

        public static string CopyImagePath(int DeptID, string oldName, string newName)
        {
            string newPath = "";
            try
            {
                // Anything from the last '?' onward, such as a query string, is cut so the
                // remaining relative path can be mapped to a file on disk.
                int t = oldName.LastIndexOf('?');
                if (t >= 0)
                {
                    oldName = oldName.Substring(0, t);
                }

                string AppPath = HttpContext.Current.Server.MapPath("~");
                string dbImgPath = HttpContext.Current.Server.MapPath("~/Resources/RsEmpPhoto/" + DeptID.ToString());
                if (!Directory.Exists(dbImgPath))
                {
                    Directory.CreateDirectory(dbImgPath);
                }
                // The relative target path is built before copying and is returned even when the
                // source file is missing and nothing is copied.
                newPath = string.Format("Resources/RsEmpPhoto/{0}/{1}.JPEG", DeptID.ToString(), newName);

                var oldPath = AppPath + oldName.Replace("/", "\\");
                if (System.IO.File.Exists(oldPath))
                {
                    // File.Copy does not overwrite, so an existing target file throws IOException,
                    // which the catch rethrows.
                    System.IO.File.Copy(oldPath, AppPath + newPath.Replace("/", "\\"));
                }


            }
            catch (Exception)
            {
                throw;
            }
            finally
            {

            }
            return newPath;
        }

        #region Encode

        /// <summary>
        /// 3DES加密
        /// </summary>
        /// <param name="source">原文</param>
        /// <param name="DESKey">密钥</param>
        /// <returns></returns>
        public static string Encode(string source, string DESKey)
        {
            // The key is the UTF-8 bytes of DESKey, which must be 16 or 24 bytes for TripleDES or
            // setting Key throws. ECB with PKCS7 padding uses no IV, so the same text and key
            // always give the same Base64 output.
            ICryptoTransform encrypt = new TripleDESCryptoServiceProvider { Key = Encoding.UTF8.GetBytes(DESKey), Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 }.CreateEncryptor();
            byte[] toEncryptArray = Encoding.UTF8.GetBytes(source);
            return Convert.ToBase64String(encrypt.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length));
        }

        /// <summary>
        /// 3DES解密
        /// </summary>
        /// <param name="source">密文</param>
        /// <param name="DESKey">密钥</param>
        /// <returns></returns>
        public static string Decode(string source, string DESKey)
        {
            //当WebUploader上传文件的时候会把‘+’变成空格带到接口，所以要先把空格替换回去
            source = source.Replace(" ", "+");
            // The provider's default padding is PKCS7, matching Encode. A wrong-length key throws
            // here, outside the try, so it is not wrapped like the Base64 and padding errors
            // below.
            ICryptoTransform decrypt = new TripleDESCryptoServiceProvider { Key = Encoding.UTF8.GetBytes(DESKey), Mode = CipherMode.ECB }.CreateDecryptor();

            string strs = "";
            try
            {
                byte[] toDecryptArray = Convert.FromBase64String(source);
                strs = Encoding.UTF8.GetString(decrypt.TransformFinalBlock(toDecryptArray, 0, toDecryptArray.Length));
            }

            catch (Exception e)
            {
                // Invalid Base64, or a padding check that fails under a wrong key, lands here; the
                // original exception is kept as the inner exception.
                throw new Exception("The Key or Mode is wrong!", e);
            }

            return strs;
        }

        #endregion

        #region 传输层加密--订单号，时间戳
        /// <summary>
        /// 获取时间戳
        /// </summary>
        /// <returns></returns>
        public static string GetTimeStamp()
        {
            // Seconds since the Unix epoch in UTC; Convert.ToInt64 rounds fractional seconds to
            // the nearest whole number, ties to even, instead of truncating them.
            return Convert.ToInt64((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalSeconds).ToString();
        }

        public static string getParamSrc(Dictionary<string, string> paramsMap)
        {

            //组装待加密的串，需要对参数名进行按照字典排序
            var vDic = paramsMap.OrderBy(objDic => objDic.Key);
            StringBuilder str = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in vDic)
            {
                string pkey = kv.Key;
                string pvalue = kv.Value;
                // Keys are sorted with the default string comparer, which is culture-sensitive,
                // then joined as key=value pairs separated by '&'; {b:"2", a:"1"} gives "a=1&b=2".
                // Values are not URL-encoded.
                str.Append(pkey + "=" + pvalue + "&");
            }
            // Drops the final '&'; an empty dictionary makes Substring(0, -1) throw
            // ArgumentOutOfRangeException.
            string linkStr = str.ToString().Substring(0, str.ToString().Length - 1);
            return linkStr;
        }


        public static string MD5Decrypt(string pToDecrypt, string sKey)
        {
            // Performs DES decryption of a hex-encoded ciphertext, using the provider's default
            // CBC mode and PKCS7 padding.
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();

            //Put the input string into the byte array
            byte[] inputByteArray = new byte[pToDecrypt.Length / 2];
            // Each pair of hex digits becomes one byte, so "0AFF" gives 0x0A and 0xFF, the same
            // text form ToHexString produces.
            for (int x = 0; x < pToDecrypt.Length / 2; x++)
            {
                int i = (Convert.ToInt32(pToDecrypt.Substring(x * 2, 2), 16));
                inputByteArray[x] = (byte)i;
            }

            //建立加密对象的密钥和偏移量，此值重要，不能修改
            des.Key = ASCIIEncoding.ASCII.GetBytes(sKey);
            // Key and IV are both the ASCII bytes of sKey, which must be exactly 8 bytes long for
            // DES.
            des.IV = ASCIIEncoding.ASCII.GetBytes(sKey);
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(), CryptoStreamMode.Write);
            cs.Write(inputByteArray, 0, inputByteArray.Length);
            // FlushFinalBlock processes the last block and strips the padding; without it the
            // final bytes would be missing from ms. The plaintext is decoded with
            // Encoding.Default, the system ANSI code page on .NET Framework.
            cs.FlushFinalBlock();
            return System.Text.Encoding.Default.GetString(ms.ToArray());
        }






        #endregion

        /// <summary>
        /// DataTable转换成List
        /// </summary>
        /// <typeparam name="T"></typeparam>
        public static class ModelConvertHelper<T> where T : new()
        {
            /// <summary>
            /// Each row yields one new T, and each writable property whose name matches a column,
            /// compared without regard to case by DataColumnCollection.Contains, receives that
            /// cell's value; an empty table gives an empty list.
            /// </summary>
            public static List<T> ConvertToModel(DataTable dt)
            {
                List<T> modelList = new List<T>();
                string tempName = "";
                foreach (DataRow row in dt.Rows)
                {
                    T t_model = new T();
                    // Properties are looked up again for every row; the result is the same each
                    // time because new T() always has exactly type T.
                    PropertyInfo[] PropertyInfo = t_model.GetType().GetProperties();
                    foreach (PropertyInfo pi in PropertyInfo)
                    {
                        tempName = pi.Name;
                        if (dt.Columns.Contains(tempName))
                        {
                            if (!pi.CanWrite)
                            {
                                continue;
                            }
                            object value = row[tempName];
                            // DBNull cells leave the property at its default value. No conversion
                            // is done, so a column whose type does not match the property, such as
                            // a string column into an int property, makes SetValue throw
                            // ArgumentException.
                            if (value != DBNull.Value) pi.SetValue(t_model, value, null);
                        }
                    }
                    modelList.Add(t_model);
                }
                return modelList;
            }



        }
    }
}
