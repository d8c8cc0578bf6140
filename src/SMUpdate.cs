/*
 * Downloads a text checksum listing in 8 KB chunks decoded as ASCII, keeps its last line, and
 * takes the first 30 characters of that line as the newest build name. getLatestName returns that
 * name, while getLatestDir places it in a build archive address ending in ".zip". Both return an
 * empty string on any exception, including network errors and a last line shorter than 30
 * characters.
 */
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
                string lastLine = string.Empty;
                StringBuilder sb = new StringBuilder();
                byte[] buffer = new byte[8192];

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(@"http://files.star-made.org/checksum");
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream resStream = response.GetResponseStream())
                {
                    string tempString = null;
                    int count = 0;

                    do
                    {
                        // Read returns 0 only at end of stream, which ends the loop; decoding
                        // chunk by chunk is sound for ASCII, where each byte is one character.
                        count = resStream.Read(buffer, 0, buffer.Length);
                        if (count != 0)
                        {
                            tempString = Encoding.ASCII.GetString(buffer, 0, count);
                            sb.Append(tempString);
                        }
                    }
                    while (count > 0);
                }

                // Walks every line so lastLine ends as the final line; an empty response leaves it
                // empty, the Substring below throws, and "" is returned.
                StringReader stringReader = new StringReader(sb.ToString());
                string line = string.Empty;
                do
                {
                    line = stringReader.ReadLine();
                    if (line != null)
                    {
                        lastLine = line;
                    }
                }
                while (line != null);

                // Substring(0, 30) throws ArgumentOutOfRangeException for a line under 30
                // characters, which the catch turns into "".
                return lastLine.Substring(0, 30);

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


                string lastLine = string.Empty;
                StringBuilder sb = new StringBuilder();
                byte[] buffer = new byte[8192];

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(@"http://files.star-made.org/checksum");
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream resStream = response.GetResponseStream())
                {
                    string tempString = null;
                    int count = 0;

                    do
                    {
                        count = resStream.Read(buffer, 0, buffer.Length);
                        if (count != 0)
                        {
                            tempString = Encoding.ASCII.GetString(buffer, 0, count);
                            sb.Append(tempString);
                        }
                    }
                    while (count > 0);
                }

                StringReader stringReader = new StringReader(sb.ToString());
                string line = string.Empty;
                do
                {
                    line = stringReader.ReadLine();
                    if (line != null)
                    {
                        lastLine = line;
                    }
                }
                while (line != null);

                // Same last-line parsing as getLatestName, with the 30-character name placed
                // between the build folder and ".zip".
                return @"http://files.star-made.org/build/" + lastLine.Substring(0, 30) + ".zip";

            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
