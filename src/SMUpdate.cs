using System;
using System.Net;
using System.IO;
using System.Text;
using System.IO.Compression;

    class SMupdate
    {
        public static bool updateLatest(string dir, string dlLoc)
        {
            return false;
        }

        public static string getLatestName()
        {
            try
            {
                string sResult_ = string.Empty;
                StringBuilder sb = new StringBuilder();
                byte[] byte1 = new byte[8192];

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(@"http://files.star-made.org/checksum");
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream resStream = response.GetResponseStream())
                {
                    string tempString = null;
                    int count = 0;

                    do
                    {
                        count = resStream.Read(byte1, 0, byte1.Length);
                        if (count != 0)
                        {
                            tempString = Encoding.ASCII.GetString(byte1, 0, count);
                            sb.Append(tempString);
                        }
                    }
                    while (count > 0);
                }

                StringReader stringReader = new StringReader(sb.ToString());
                string hacked_result = string.Empty;
                do
                {
                    hacked_result = stringReader.ReadLine();
                    if (hacked_result != null)
                    {
                        sResult_ = hacked_result;
                    }
                }
                while (hacked_result != null);

                return sResult_.Substring(0, 30);

            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public static string getLatestDir()
        {
            try
            {


                string sResult_ = string.Empty;
                string sResult = string.Empty;
                StringBuilder sb = new StringBuilder();
                byte[] byte1 = new byte[8192];

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(@"http://files.star-made.org/checksum");
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream resStream = response.GetResponseStream())
                {
                    string tempString = null;
                    int count = 0;

                    do
                    {
                        count = resStream.Read(byte1, 0, byte1.Length);
                        if (count != 0)
                        {
                            tempString = Encoding.ASCII.GetString(byte1, 0, count);
                            sb.Append(tempString);
                        }
                    }
                    while (count > 0);
                }

                StringReader stringReader = new StringReader(sb.ToString());
                string hacked_result = string.Empty;
                do
                {
                    hacked_result = stringReader.ReadLine();
                    if (hacked_result != null)
                    {
                        sResult_ = hacked_result;
                    }
                }
                while (hacked_result != null);

                sResult = sResult_.Substring(0, 30);
                return @"http://files.star-made.org/build/" + sResult + ".zip";

            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
