/*
 * Holds build constants and uses the IsDebugVer flag to pick between debug and release IRS client
 * settings. Two methods read the file whose path OAUtils.GetJalnoRelFilePath returns, look for a
 * fixed ASCII marker, and copy a set number of bytes that follow it. SetProperty passes 144 such
 * bytes to OAUtils.GetPaymentDate, while SetPaymentDate returns the copied bytes as ASCII. Both
 * methods log any exception and then return an empty string.
 */
using System;
using System.Text;

namespace JalnoRel.OAIRSOpenAPIDesktop.Services
{
    public class ConstDef
    {
        public enum eOALanguageTypes { Hebrew, English, Last }
        /// <summary>
        /// When true, GetOALocalIRSClientID and SetProperty return debug values, and SetProperty
        /// then skips reading the file.
        /// </summary>
        public static bool IsDebugVer = false;
        public const string Version = "1.02";
        public const int OALocalAccountingSoftwareNumber = 188101;
        private const string OALocalIRSClientIDDebug = "YOUR_IRS_CLIENT_ID_DEBUG";
        private const string OALocalIRSClientID = "YOUR_IRS_CLIENT_ID";
        public const string OALocalIRSRedirectUri = "http://localhost:3039";

        public static string GetOALocalIRSClientID()
        {
            if (IsDebugVer)
                return OALocalIRSClientIDDebug;
            return OALocalIRSClientID;
        }

        public static string SetProperty()
        {
            if (IsDebugVer)
                return "YOUR_DEBUG_PROPERTY_VALUE";
            try
            {
                string UserName = "951cfcab4375fde309d";

                OAUtils.AddToLog("start SetProperty", "D");
                byte[] needle = Encoding.ASCII.GetBytes(UserName);
                byte[] valueBuffer = new byte[144];

                int i, j;
                byte[] buffer;
                buffer = System.IO.File.ReadAllBytes(OAUtils.GetJalnoRelFilePath());

                // If the marker is absent, valueBuffer keeps its zero bytes and these are decoded
                // and returned.
                for (i = 0; i < buffer.Length - needle.Length; ++i)
                {
                    if (buffer[i] == needle[0])
                    {
                        // This loop advances j while the bytes match, so a full match leaves j at
                        // needle.Length and makes i + j the first byte after the marker.
                        for (j = 1; j < needle.Length && buffer[i + j] == needle[j]; ++j) ;
                        if (j == needle.Length)
                        {
                            // When fewer than 144 bytes follow the marker, the index throws, and
                            // the catch then returns an empty string.
                            for (int l = 0; l < 144; l++)
                                valueBuffer[l] = buffer[i + j + l];
                            // Only the first occurrence of the marker is used.
                            break;
                        }
                    }
                }
                OAUtils.AddToLog("end SetProperty", "D");
                return OAUtils.GetPaymentDate(Encoding.ASCII.GetString(valueBuffer));
            }
            catch (Exception ex)
            {
                OAUtils.AddToLog("end SetProperty ex: " + ex.Message, "E");
                return "";
            }
        }

        public static string SetPaymentDate(int setting)
        {
            try
            {
                string UserName = "@&pwFkgn349nas";
                byte[] needle = Encoding.ASCII.GetBytes(UserName);
                // setting is the number of bytes to copy, and a negative value throws here, which
                // also falls through to the catch.
                byte[] valueBuffer = new byte[setting];

                int i, j;
                byte[] buffer;
                buffer = System.IO.File.ReadAllBytes(OAUtils.GetJalnoRelFilePath());

                for (i = 0; i < buffer.Length - needle.Length; ++i)
                {
                    if (buffer[i] == needle[0])
                    {
                        for (j = 1; j < needle.Length && buffer[i + j] == needle[j]; ++j) ;
                        if (j == needle.Length)
                        {
                            for (int l = 0; l < setting; l++)
                                valueBuffer[l] = buffer[i + j + l];
                            break;
                        }
                    }
                }
                return Encoding.ASCII.GetString(valueBuffer);
            }
            catch(Exception ex)
            {
                OAUtils.AddToLog("end SetPaymentDate ex: " + ex.Message, "E");
                return "";
            }
        }
    }
}
