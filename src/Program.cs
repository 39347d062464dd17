/*
 * Rewrites an Android project for one channel, chosen by the first command-line argument. Main
 * first loads fourteen file paths from AppParamConfig.xml into static fields. It then looks up the
 * channel's attributes in appParam.xml and stores them in more static fields. Updatexml reads
 * those shared fields to edit the resources file and the manifest, rewrite a gradle file as text,
 * and copy files from source paths to target paths. The regex helpers cut out text between two
 * markers for the gradle edit, and exceptions not caught in the resources loop reach Main, which
 * prints them and sets exit code 1.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
namespace UpdateAppPram
{
    class Program
    {
        /// <summary>
        /// These channel values are set only when an element in appParam.xml matches. Until then
        /// they stay null, and Main checks for that to detect an unknown channel.
        /// </summary>
        public static string app_name; //app 
        public static string package;
        public static string CHUJIAN_CHANNEL_ID; //渠道名称
        public static string JPUSH_APPKEY; //极光appkey
        public static string icon_name;//icon图标名称
        /// <summary>
        /// The path fields are all set by LoadReloadableConfig and must be loaded before Updatexml.
        /// Updatexml copies between them in pairs: 3 to 5, 6 to 7, 8 to 9, 4 to 10 and 11 to 12.
        /// </summary>
        public static string strParh1;//strings.xml
        public static string strParh2;//AndroidManifest.xml
        public static string strParh3;//keystore
        public static string strParh4;//app.gradle
        public static string strParh5;//keystore
        public static string strParh6;//ConfigHelper.java
        public static string strParh7;//ConfigHelper.java
        public static string strParh8;//MainActivity.java
        public static string strParh9;//MainActivity.java
        public static string strParh10;//app.gradle
        public static string strParh11;//gradle.properties
        public static string strParh12;//gradle.properties
        public static string strParh13;//icon
        public static string strParh14;//icon

        static void Main(string[] args)
        {
            try
            {
                if (args.Length > 0)
                {
                    // This must run before Updatexml because it fills the path fields. Both XML
                    // files are opened relative to the working directory.
                    LoadReloadableConfig();
                    Console.WriteLine("----------------------ChannelId = " + args[0] + "---------------------------------");
                    string strPath = "appParam.xml";
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(strPath);
                    XmlNode xn = xmlDoc.SelectSingleNode("resources");
                    XmlNodeList xnl = xn.ChildNodes;
                    // The first element whose CHUJIAN_CHANNEL_ID equals args[0] wins. If none
                    // match, nothing is updated and the error is printed. Comments are skipped.
                    foreach (XmlNode xn1 in xnl)
                    {
                        if (xn1.NodeType == XmlNodeType.Comment)
                            continue;
                        XmlElement xe = (XmlElement)xn1;
                        var channelId = xe.GetAttribute("CHUJIAN_CHANNEL_ID");
                        if (args[0] == channelId)
                        {
                            app_name = xe.GetAttribute("app_name");
                            package = xe.GetAttribute("package");
                            CHUJIAN_CHANNEL_ID = channelId;
                            JPUSH_APPKEY = xe.GetAttribute("JPUSH_APPKEY");
                            icon_name = xe.GetAttribute("icon_name");
                            // An absent or empty icon_name falls back to this name, which is later
                            // copied as a file path relative to the working directory.
                            if (string.IsNullOrEmpty(icon_name))
                            {
                                icon_name = "app_icon.png";
                            }
                            break;
                        }
                    }
                    // Static fields start null and CHUJIAN_CHANNEL_ID is set only on a match, so
                    // null here means no element matched.
                    if (CHUJIAN_CHANNEL_ID == null)
                        throw new ArgumentException("ChannelId " + args[0] + " not found in " + strPath);
                    bool isSign = true;
                    // Signing stays on unless the second argument is exactly "unsigned"; any other
                    // value is ignored.
                    if (args.Length > 1)
                    {
                        if (args[1] == "unsigned")
                            isSign = false;
                    }                    
                    Updatexml(isSign);
                    Console.WriteLine("---------------------------success----------------------------");
                }
                else
                {
                    Console.WriteLine("---------------------------fail Missing parameter ----------------------------");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("---------------------------Error = " + e.ToString() + " ----------------------------");
                // Exit code 1 marks failure for the calling process, while the missing-parameter
                // branch leaves it at 0.
                Environment.ExitCode = 1;
            }
        }

        public static string SetParam(NameValueCollection data)
        {
            string setArgs = "";
            return setArgs;
        }
        private static void Updatexml(bool isSign)
        {

            XmlDocument xds = new XmlDocument();
            xds.Load(strParh1);//strings.xml
            XmlNode x1 = xds.SelectSingleNode("resources");
            XmlNodeList xnl1 = x1.ChildNodes;
            // Each child's first attribute is checked, and if its value is app_name the element's
            // text is replaced. A child that is not an element, or has no attributes, throws
            // inside the try, so the exception is printed and the loop goes on.
            foreach (XmlNode xn in xnl1)
            {
                try
                {
                    XmlElement xe = (XmlElement)xn;
                    XmlAttributeCollection xc = xe.Attributes;
                    if (xc != null)
                    {
                        if (xc[0].Value == "app_name")
                        {
                            xe.InnerText = app_name ?? "";
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.ToString());
                }
            }
            xds.Save(strParh1);

            xds = new XmlDocument();
            xds.Load(strParh2);// AndroidManifest.xml
            XmlNode x2 = xds.SelectSingleNode("manifest/application");
            XmlNodeList xnl = x2.ChildNodes;
            // Unlike the loop above, a non-comment node that is not an element throws
            // InvalidCastException out to Main. Only entries whose android:name is JPUSH_APPKEY or
            // CHUJIAN_CHANNEL_ID get a new android:value.
            foreach (XmlNode xn in xnl)
            {
                if (xn.NodeType == XmlNodeType.Comment)
                    continue;
                XmlElement xe = (XmlElement)xn;
                if (xe.GetAttribute("android:name") == "JPUSH_APPKEY")
                {
                    xe.SetAttribute("android:value", JPUSH_APPKEY);
                }
                if (xe.GetAttribute("android:name") == "CHUJIAN_CHANNEL_ID")
                {
                    xe.SetAttribute("android:value", CHUJIAN_CHANNEL_ID);
                }
            }
            xds.Save(strParh2);

            FileStream fs = new FileStream(strParh4, FileMode.Open, FileAccess.ReadWrite);
            StreamReader sr = new StreamReader(fs);
            string strLine = sr.ReadToEnd();
            fs.Close();
            sr.Close();
            // The inner call takes the text between CJOnly{ and the next }, and the outer call
            // takes the text between the first pair of double quotes. Every occurrence of that
            // text in the file is then replaced by package. For example, CJOnly{ applicationId
            // "com.a.b" } yields com.a.b. If nothing is found the old value is empty,
            // string.Replace throws ArgumentException, and Main reports it.
            strLine = strLine.Replace(GetMatchText(GetMatchText(strLine, "CJOnly{", "}"), "\"", "\""), package);
            // Collapsing //// before and after the toggle keeps the signing line from gaining
            // slashes. If the line already reads //signingConfig signingConfigs.release, the
            // unsigned branch still matches its tail and gives ////signingConfig..., which the
            // second collapse turns back into //. This also collapses any other //// in the file.
            strLine = strLine.Replace("////", "//");
            if (isSign)
            {
                // The commented form becomes the plain form. An already active line has no //
                // prefix, so it is left as is.
                strLine = strLine.Replace("//signingConfig signingConfigs.release", "signingConfig signingConfigs.release");
            }
            else
            {
                strLine = strLine.Replace("signingConfig signingConfigs.release", "//signingConfig signingConfigs.release");
            }

            strLine = strLine.Replace("////", "//");
            // The rewritten text replaces the file in full. It has to be written before the copy
            // to strParh10 below, which takes the edited version.
            File.Delete(strParh4);

            fs = new FileStream(strParh4, FileMode.Create, FileAccess.ReadWrite);
            StreamWriter wd = new StreamWriter(fs);
            wd.Write(strLine);
            wd.Flush();
            wd.Close();
            fs.Close();
            // Each copy overwrites its target. The first failed copy stops the remaining ones and
            // reaches Main.
            File.Copy(strParh3, strParh5, true);//jks

            File.Copy(strParh6, strParh7, true);//ConfigHelper.java

            File.Copy(strParh8, strParh9, true);//MainActivity.java

            File.Copy(strParh4, strParh10, true);//app.gradle

            File.Copy(strParh11, strParh12, true);//gradle.properties

            // The same icon file is copied to both icon targets.
            File.Copy(icon_name, strParh13, true); 
            File.Copy(icon_name, strParh14, true);

        }

        #region 正则截取字符串
        /// <summary>
        /// 获取截取的字符串
        /// </summary>
        /// <param name="source">源文本</param>
        /// <param name="startStr">开始文本</param>
        /// <param name="endStr">结束文本</param>
        /// <returns>截取之后的文本</returns>
        public static string GetMatchText(string source, string startStr, string endStr)
        {
            // The lookbehind and lookahead keep the markers out of the match. The lazy quantifier
            // stops at the first endStr after startStr, and Singleline lets the span cross lines.
            // The markers are inserted as regex syntax, not escaped. No match gives an empty
            // string.
            Regex reg = new Regex("(?<=(" + startStr + "))[.\\s\\S]*?(?=(" + endStr + "))", RegexOptions.Multiline | RegexOptions.Singleline);
            return reg.Match(source).Value;
        }


        /// <summary>
        /// 截取并替换字符串
        /// </summary>
        /// <param name="source">源文本</param>
        /// <param name="startStr">开始文本</param>
        /// <param name="endStr">结束文本</param>
        /// <param name="replaceStr">替换文本</param>
        /// <returns>截取，替换之后的文本</returns>
        public static string ReplaceMatchText(string source, string startStr, string endStr, string replaceStr)
        {
            Regex reg = new Regex("(?<=(" + startStr + "))[.\\s\\S]*?(?=(" + endStr + "))", RegexOptions.Multiline | RegexOptions.Singleline);
            string txt = reg.Match(source).Value;
            // This replaces every occurrence of startStr+txt+endStr, markers included. For
            // example, with source a<x>b and markers < and >, txt is x and the result is a, then
            // replaceStr, then b. With no match, txt is empty, so only literal startStr+endStr
            // pairs are replaced.
            return source.Replace(startStr + txt + endStr, replaceStr);
        }
        #endregion
        /// <summary>
        /// Reads the path settings from AppParamConfig.xml in the working directory into the
        /// strParh fields.
        /// </summary>
        public static void LoadReloadableConfig()
        {
            string strPath = "AppParamConfig.xml";
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(strPath);
            XmlNode xn = xmlDoc.SelectSingleNode("resources");
            XmlNodeList xnl = xn.ChildNodes;
            // Only the first child element of resources is read, and break stops after it. A
            // missing attribute gives an empty path. Comments are skipped.
            foreach (XmlNode xn1 in xnl)
            {
                if (xn1.NodeType == XmlNodeType.Comment)
                    continue;
                XmlElement xe = (XmlElement)xn1;
                strParh1 = xe.GetAttribute("strParh1");
                strParh2 = xe.GetAttribute("strParh2");
                strParh3 = xe.GetAttribute("strParh3");
                strParh4 = xe.GetAttribute("strParh4");
                strParh5 = xe.GetAttribute("strParh5");
                strParh6 = xe.GetAttribute("strParh6");
                strParh7 = xe.GetAttribute("strParh7");
                strParh8 = xe.GetAttribute("strParh8");
                strParh9 = xe.GetAttribute("strParh9");
                strParh10 = xe.GetAttribute("strParh10");
                strParh11 = xe.GetAttribute("strParh11");
                strParh12 = xe.GetAttribute("strParh12");
                strParh13 = xe.GetAttribute("strParh13");
                strParh14 = xe.GetAttribute("strParh14");
                break;
            }
        }
    }
}
