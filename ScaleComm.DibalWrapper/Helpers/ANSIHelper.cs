using System;
using System.Text;

namespace ScaleComm.DibalWrapper.Helpers
{
    /// <summary>
    /// 文件编码枚举
    /// 
    /// Arbic: 1256        //阿拉伯语
    /// CP1252:1252
    /// ISO_8859_6:28596   //阿拉伯语
    /// ISO_8859_6_I:38596
    /// </summary>
    public enum TextEncoding
    {
        /// <summary>
        /// The values are Windows code page numbers handed straight to Encoding.GetEncoding, so
        /// they must not be renumbered.
        /// </summary>
        Arabic1256 = 1256,
        CP1252 = 1252,
        ISO_8859_6 = 28596,
        ISO_8859_6_I = 38596
    }

    /// <summary>
    /// ANSI 帮助类
    /// </summary>
    /// <remarks>
    /// 文件编码
    /// </remarks>
    internal class ANSIHelper
    {
        #region Unicode To ANSI

        /// <summary>
        /// 将Unicode字符串转换成ANSI字符串
        /// </summary>
        /// <param name="sourceText">Unicode字符串</param>
        /// <param name="codePage">编码枚举</param>
        /// <returns>ANSI字符串</returns>
        public static string UnicodeToANSI(string sourceText, TextEncoding codePage)
        {
            // Convert.ToInt32 yields the code page number, for example 1256 for Arabic1256.
            return UnicodeToANSI(sourceText, Convert.ToInt32(codePage));
        }

        /// <summary>
        /// 将Unicode字符串转换成ANSI字符串
        /// </summary>
        /// <param name="sourceText">Unicode字符串</param>
        /// <param name="codePage">编码代码页</param>
        /// <returns>ANSI字符串</returns>
        public static string UnicodeToANSI(string sourceText, int codePage)
        {
            Encoding sourceEncoding = Encoding.Unicode;
            // Encoding.GetEncoding throws for a code page the platform does not support.
            Encoding targetEncoding = Encoding.GetEncoding(codePage);

            return EncodingConvert(sourceText, sourceEncoding, targetEncoding);
        }

        #endregion

        #region ANSI To Unicode

        /// <summary>
        /// ANSI字符串转换成Unicode
        /// </summary>
        /// <param name="sourceText">ANSI字符串</param>
        /// <param name="codePage">编码枚举</param>
        /// <returns>Unicode字符串</returns>
        public static string ANSIToUnicode(string sourceText, TextEncoding codePage)
        {
            return ANSIToUnicode(sourceText, Convert.ToInt32(codePage));
        }

        /// <summary>
        /// ANSI字符串转换成Unicode
        /// </summary>
        /// <param name="sourceText">ANSI字符串</param>
        /// <param name="codePage">编码代码页</param>
        /// <returns>Unicode字符串</returns>
        public static string ANSIToUnicode(string sourceText, int codePage)
        {
            Encoding sourceEncoding = Encoding.GetEncoding(codePage);
            Encoding targetEncoding = Encoding.Unicode;

            return EncodingConvert(sourceText, sourceEncoding, targetEncoding);
        }


        #endregion

        /// <summary>
        /// 编码转换
        /// </summary>
        public static string EncodingConvert(string sourceText, Encoding sourceEncoding, Encoding targetEncoding)
        {
            // Bytes come from sourceEncoding and are converted to targetEncoding.
            Encoding defaultEncoding = Encoding.Default;
            byte[] defaultBytes;
            byte[] bSourceEncoding;
            byte[] bTargetEncoding;

            // Null or empty text, or a null source encoding, returns the input unchanged.
            if (sourceEncoding != null && !String.IsNullOrEmpty(sourceText))
            {

                //获取源编码数据// 
                defaultBytes = sourceEncoding.GetBytes(sourceText);

                // When the source code page is the default one, the default encoding is used
                // directly.
                if (defaultEncoding.CodePage != sourceEncoding.CodePage)
                {
                    bSourceEncoding = Encoding.Convert(sourceEncoding, targetEncoding, defaultBytes);
                    return targetEncoding.GetString(bSourceEncoding);
                }
                else
                {
                    bTargetEncoding = Encoding.Convert(defaultEncoding, targetEncoding, defaultBytes);
                    return targetEncoding.GetString(bTargetEncoding);
                }
            }
            else
            {
                return sourceText;
            }


        }


    }



}
