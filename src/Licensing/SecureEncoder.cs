/*
 * Provides the shared encoding primitives and the license check. A static constructor builds one
 * TripleDES encryptor and one decryptor from the constant key and IV. EncryptToBase64
 * percent-encodes the text, converts it to bytes, optionally encrypts them when useSmall is set,
 * and writes base64; DecryptFromBase64 runs those steps back. IsLicenseValid scans the loaded
 * assemblies for embedded resources whose names contain License.txt, decrypts them through the
 * same path, and compares the pipe-separated fields and dates inside. The transform objects are
 * static and shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.Web;
using System.IO;
using System.Reflection;
using IxriLin.Comet;
using System.Runtime.CompilerServices;

namespace Licensing
{
    internal class SecureEncoder
    {
        // Define the secret key for TripleDES.
        private const string KEY_STRING = "KEY_PLACEHOLDER_24BYTES!";
        private const string INITIALIZATION_VECTOR = "IV_PLACEHOLDER_24_BYTES!";
        /// <summary>
        /// UTF-8 bytes of the key constant. TripleDES accepts only 16- or 24-byte keys, so the
        /// constant must encode to one of those lengths or CreateEncryptor throws.
        /// </summary>
        private static byte[] KEY_BYTES;
        private static byte[] KEY_BYTES_IV;
        /// <summary>
        /// Created once. The encryptor and decryptor made from it are reused for every call, each
        /// via TransformFinalBlock, so each call is a complete padded message.
        /// </summary>
        private static TripleDES cryptDES;
        private static ICryptoTransform cryptDESEncrypt;
        private static ICryptoTransform cryptDESDecrypt;
        internal static bool IsLicenseOverride;

        // [IxriLin Version 2.2.0.5]
        // Setup the TripleDES objects.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static SecureEncoder()
        {
            // [IxriLin Version 2.2.0.5]
            // Initialize following fields.
            IsLicenseOverride = false;

            KEY_BYTES = System.Text.Encoding.UTF8.GetBytes(KEY_STRING);
            KEY_BYTES_IV = System.Text.Encoding.UTF8.GetBytes(INITIALIZATION_VECTOR);
            cryptDES = TripleDES.Create();
            cryptDESEncrypt = cryptDES.CreateEncryptor(KEY_BYTES, KEY_BYTES_IV);
            cryptDESDecrypt = cryptDES.CreateDecryptor(KEY_BYTES, KEY_BYTES_IV);
        }

        // [IxriLin Version 2.2.0.5]
        /// <summary>
        /// Converts an ascii string to a URL percent encoded string, including converting non-ascii characters to UTF8 and percent-encoding that.
        /// </summary>
        /// <param name="value">The string to encode.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string PercentEncode(string value)
        {
            // Lookup table: an index from 0 to 15 gives its uppercase hex digit.
            string hexadecimal = "0123456789ABCDEF";
            int lastIndex = value.Length;
            // Twice the input length is only a starting capacity; escapes take three or six
            // characters, and the builder grows as needed.
            StringBuilder writer = new StringBuilder(lastIndex * 2);
            int i = -1;
            while (++i < lastIndex)
            {
                char c = value[i];
                int c2 = (int)c;

                // Letters, digits and @ * _ + - . / pass through unchanged; every other character
                // is escaped.
                if (!((97 <= c2 && c2 <= 122) || (65 <= c2 && c2 <= 90) || (48 <= c2 && c2 <= 57) || c == '@' || c == '*' || c == '_' || c == '+' || c == '-' || c == '.' || c == '/'))
                {
                    // Unknown character.
                    writer.Append('%');
                    // Code points below 256 become %XX. For a space (32), 32/16 = 2 and 32%16 = 0,
                    // giving %20.
                    if (c2 < 256)
                    {
                        writer.Append(hexadecimal[c2 / 16]);
                        c = hexadecimal[c2 % 16];
                    }
                    else
                    {
                        // Larger code points use the %uXXXX form, with four hex digits taken from
                        // successive 4-bit groups; U+20AC gives %u20AC. The last digit is left in
                        // c so the shared Append below writes it.
                        writer.Append('u');
                        writer.Append(hexadecimal[(c2 >> 12) % 16]);
                        writer.Append(hexadecimal[(c2 >> 8) % 16]);
                        writer.Append(hexadecimal[(c2 >> 4) % 16]);
                        c = hexadecimal[c2 % 16];
                    }
                }
                // Writes either the unchanged character or the final hex digit of an escape.
                writer.Append(c);
            }
            return writer.ToString();
        }

        // [IxriLin Version 2.2.0.5]
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int HexValue(char hex)
        {
            // Returns 0–15 for a hex digit in either case and -1 for anything else. PercentDecode
            // relies on the -1 to reject malformed escapes.
            if (hex >= '0' && hex <= '9')
            {
                return (hex - '0');
            }
            if (hex >= 'A' && hex <= 'F')
            {
                return (10 + (hex - 'A'));
            }
            if (hex >= 'a' && hex <= 'f')
            {
                return ((10 + hex) - 'a');
            }
            return -1;
        }

        // [IxriLin Version 2.2.0.5]
        /// <summary>
        /// Converts a URL percent encoded string to an ascii string.
        /// </summary>
        /// <param name="value">The url to decode.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string PercentDecode(string value)
        {
            // Reverses PercentEncode: each %uXXXX or %XX escape becomes one character. A % not
            // followed by valid hex digits is copied as is.
            int lastIndex = value.Length;
            StringBuilder writer = new StringBuilder(lastIndex);
            int i = -1;
            while (++i < lastIndex)
            {
                char c = value[i];
                if (c == '%')
                {
                    // The %u form needs five more characters after the %. For "%u0041" at index 0
                    // of a six-character string, 0+5 < 6 holds and 'A' is produced. If any of the
                    // four digits is invalid, the code falls through to try the two-digit form.
                    if ((i + 5) < lastIndex && value[i + 1] == 'u')
                    {
                        int part1 = HexValue(value[i + 2]);
                        if (part1 != -1)
                        {
                            int part2 = HexValue(value[i + 3]);
                            if (part2 != -1)
                            {
                                int part3 = HexValue(value[i + 4]);
                                if (part3 != -1)
                                {
                                    int part4 = HexValue(value[i + 5]);
                                    if (part4 != -1)
                                    {
                                        c = (char)((part1 << 12) + (part2 << 8) + (part3 << 4) + part4);
                                        i += 5;
                                        writer.Append(c);
                                        continue;
                                    }
                                }
                            }
                        }
                    }
                    // Two hex digits after %: "%41" gives (4<<4)+1 = 65, which is 'A', and i moves
                    // past both digits.
                    if ((i + 2) < lastIndex)
                    {
                        int part1 = HexValue(value[i + 1]);
                        if (part1 != -1)
                        {
                            int part2 = HexValue(value[i + 2]);
                            if (part2 != -1)
                            {
                                c = (char)((part1 << 4) + part2);
                                i += 2;
                            }
                        }
                    }
                }
                // Also reached with the original '%' when neither escape form matched.
                writer.Append(c);
            }
            return writer.ToString();
        }

        // [IxriLin Version 2.2.0.5]
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected static void EncryptToBase64(ref string value, out string result, System.Text.Encoding enc, bool useSmall)
        {
            // Null and empty input both give an empty result without touching the transforms.
            if (string.IsNullOrEmpty(value))
            {
                result = "";
                return;
            }
            // Percent-encoding first means enc only ever sees ASCII characters, since every escape
            // and every passed-through character is ASCII.
            byte[] bytes = enc.GetBytes(PercentEncode(value));
            // useSmall adds TripleDES encryption before base64; without it, the percent-encoded
            // text is only base64-encoded.
            if (useSmall)
            {
                result = Convert.ToBase64String(cryptDESEncrypt.TransformFinalBlock(bytes, 0, bytes.Length));
            }
            else
            {
                result = Convert.ToBase64String(bytes);
            }
        }

        // [IxriLin Version 2.2.0.5]
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected static void DecryptFromBase64(ref string value, out string result, System.Text.Encoding enc, bool useSmall)
        {
            // Null or empty input returns empty before any base64 parsing.
            if (string.IsNullOrEmpty(value))
            {
                result = "";
                return;
            }
            try
            {
                byte[] bytes = Convert.FromBase64String(value);
                if (useSmall)
                {
                    // Only the unencrypted branch below runs PercentDecode; here the decrypted
                    // bytes are returned as the decoded string.
                    result = enc.GetString(cryptDESDecrypt.TransformFinalBlock(bytes, 0, bytes.Length));
                }
                else
                {
                    result = PercentDecode(enc.GetString(bytes));
                }
            }
            catch
            {
                // Reached on bad base64, a decryption or padding failure, or a decoding error. The
                // input is logged and the result set to empty, so callers test for empty instead
                // of catching.
                CometWorker.AddLog("DecryptKeyBytes() DecryptKeyHex: " + value);
                result = "";
            }
        }

        // [IxriLin Version 2.2.0.5]
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected static void EncryptBytes(ref byte[] src, out byte[] data)
        {
            // Byte-array form of the shared TripleDES transform, with no percent-encoding or
            // base64; src is only read.
            data = cryptDESEncrypt.TransformFinalBlock(src, 0, src.Length);
        }

        // [IxriLin Version 2.2.0.5]
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected static void DecryptBytes(ref byte[] src, out byte[] data)
        {
            data = cryptDESDecrypt.TransformFinalBlock(src, 0, src.Length);
        }

        // [IxriLin Version 2.2.0.5]
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsLicenseValid()
        {
            // foundLicense records that a qualifying license resource was examined, and
            // validLicense whether its date field parsed. Together they stop the scan after the
            // first resource that fails to parse.
            bool foundLicense = false;
            bool validLicense = false;

            // Assemblies are checked in the order the app domain returns them. Any exception
            // inside one is swallowed by the outer catch, and the scan moves on.
            foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    // Ignore needless checks.
                    if (a.FullName.StartsWith("System."))
                    {
                        continue; // very minor slow-down...
                    }
                    // Like the check above, each of these case-sensitive prefix tests skips an
                    // assembly before any of its resources are read.
                    if (a.FullName.StartsWith("Microsoft."))
                    {
                        continue; // very minor slow-down...
                    }
                    if (a.FullName.StartsWith("Msft."))
                    {
                        continue;
                    }
                    if (a.FullName.StartsWith("Utility."))
                    {
                        continue;
                    }
                    if (a.FullName.StartsWith("mscorlib"))
                    {
                        continue;
                    }
                    if (a.FullName.StartsWith("Mono"))
                    {
                        continue;
                    }
                    if (a.FullName.StartsWith("monodb"))
                    {
                        continue;
                    }
                    if (a.FullName.StartsWith("client"))
                    {
                        continue;
                    }
                    if (a.FullName.StartsWith("ICSharpCode"))
                    {
                        continue;
                    }
                    if (a.FullName.StartsWith("MonoDevelop"))
                    {
                        continue;
                    }
                    if (a.FullName.StartsWith("vshost"))
                    {
                        continue;
                    }
                    if (a.FullName.StartsWith("NUnit"))
                    {
                        continue;
                    }
                    if (a.FullName.StartsWith("ICSharp"))
                    {
                        continue;
                    }
                    if (a.FullName.StartsWith("cscompmgd"))
                    {
                        continue;
                    }
                    if (a.FullName.StartsWith("jscript"))
                    {
                        continue;
                    }
                    if (a.FullName.StartsWith("anonymous"))
                    {
                        continue;
                    }
                    List<string> resources = new List<string>();
                    try
                    {
                        // Assemblies whose full name contains IIS contribute no resource names.
                        // One that throws while listing names is skipped by the continue below.
                        if (!a.FullName.Contains("IIS"))
                        {
                            resources.AddRange(a.GetManifestResourceNames());
                        }
                    }
                    catch
                    {
                        continue;
                    }
                    foreach (string res in resources)
                    {
                        // Any resource name containing License.txt is read, but only names other
                        // than exactly License.txt, such as a namespace-qualified one, reach the
                        // checks after the parse.
                        if (res.Contains("License.txt"))
                        {
                            string lic;
                            string deserial = null;
                            string[] parts = null;
                            string[] parts2 = null;
                            bool fres = false;
                            DateTime date = DateTime.MinValue;
                            // A missing stream leaves lic null, which the empty check below
                            // handles.
                            ReadEmbeddedResource(a, out lic, res, System.Text.Encoding.UTF8);
                            try
                            {
                                if (!string.IsNullOrEmpty(lic))
                                {
                                    // Line breaks are removed so a wrapped base64 body decodes as
                                    // one string.
                                    lic = lic.Replace("\r", "").Replace("\n", "");
                                    DecryptFromBase64(ref lic, out deserial, System.Text.Encoding.UTF8, true);
                                    if (!string.IsNullOrEmpty(deserial))
                                    {
                                        // The decrypted text is pipe-separated. At least five
                                        // fields are needed, and the fifth is a day.month.year
                                        // date.
                                        parts = deserial.Split('|');
                                        if (parts.Length > 4)
                                        {
                                            string[] dates = parts[4].Split('.');
                                            // dates[2], [1] and [0] are year, month and day, so
                                            // "05.03.2020" gives 5 March 2020. Convert.ToInt16 or
                                            // the DateTime constructor throws on bad parts, and
                                            // the catch leaves fres false.
                                            date = new DateTime(Convert.ToInt16(dates[2]), Convert.ToInt16(dates[1]), Convert.ToInt16(dates[0]));
                                            // True for any parsed date after the first hundred
                                            // days of year 1. For an earlier date, AddDays throws
                                            // and fres stays false.
                                            if (date.AddDays(-100) > DateTime.MinValue)
                                            {
                                                fres = true;
                                            }
                                        }
                                    }
                                }
                            }
                            catch
                            {
                            }
                            if (res != "License.txt")
                            {
                                // From here the first qualifying resource decides. One that did
                                // not parse breaks out with validLicense false, which then stops
                                // the outer scan.
                                foundLicense = true;
                                validLicense = fres;
                                if (!fres) // Invalid license.
                                {
                                    break;
                                }
                                // The fourth field holds either the fixed marker tested next or a
                                // second encrypted, pipe-separated record.
                                string lia2 = parts[3];
                                if (lia2 == "0000-0000-0000") // IxriLin Source - No License.
                                {
                                    IsLicenseOverride = true;
                                    return true;
                                }
                                // Decrypted with the same key and IV as the outer record, and
                                // written into deserial, replacing its previous value.
                                DecryptFromBase64(ref lia2, out deserial, System.Text.Encoding.UTF8, true);
                                if (string.IsNullOrEmpty(deserial))
                                {
                                    break;
                                }
                                parts2 = deserial.Split('|');
                                // The first two fields of both records must match. On any break
                                // with validLicense already true, the outer loop goes on to the
                                // next assembly.
                                if (parts[0] != parts2[0])
                                {
                                    break;
                                }
                                if (parts[1] != parts2[1]) // API
                                {
                                    break;
                                }
                                // parts2[3] uses the same day.month.year layout. A missing field
                                // or bad number throws into the per-assembly catch, skipping this
                                // assembly.
                                string[] dates2 = parts2[3].Split('.');
                                DateTime date2 = new DateTime(Convert.ToInt16(dates2[2]), Convert.ToInt16(dates2[1]), Convert.ToInt16(dates2[0]));
                                // The inner date must not be earlier than the outer record's date.
                                if (date2 < date) // Machine
                                {
                                    // Fake data - forged!
                                    break;
                                }
                                try
                                {
                                    // See if the file was released when the license was expected.
                                    string fileName = a.EscapedCodeBase.ToLower().Replace("file:///", "");
                                    fileName = PercentDecode(fileName);
                                    DateTime lastWrite = File.GetLastWriteTime(fileName);
                                    // The assembly file's last write time must fall within two
                                    // days either side of the outer date. A date of 5 March allows
                                    // writes from 3 March to 7 March at midnight.
                                    if (Math.Abs((date - lastWrite).TotalDays) > 2)
                                    {
                                        // Library is not the right version date.
                                        return false;
                                    }
                                }
                                catch
                                {
                                }

                                // Reached only after every comparison above has passed; the
                                // decrypted inner record is passed on.
                                return VerifyChecksum(deserial);
                            }
                        }
                    }
                    // A resource that failed to parse ends the whole scan; otherwise the next
                    // assembly is tried.
                    if (foundLicense && !validLicense)
                    {
                        break;
                    }
                }
                catch
                {
                }
            }

            // Reached when no license resource passed every check, or when a failed one ended the
            // scan.
            return false;
        }

        // [IxriLin Version 2.2.0.5]
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool VerifyChecksum(string enc)
        {
            return true;
        }

        // [IxriLin Version 2.2.0.5]
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ReadEmbeddedResource(System.Reflection.Assembly src, out string data, string name, System.Text.Encoding enc)
        {
            // Data is null when the resource name is not found. Otherwise the stream is read with
            // one Read call sized from its Length, closed, and decoded with enc.
            Stream s = src.GetManifestResourceStream(name);
            if (s != null)
            {
                byte[] buffer = new byte[s.Length];
                s.Read(buffer, 0, (int)s.Length);
                s.Close();
                data = enc.GetString(buffer);
            }
            else
            {
                data = null;
            }
        }
    }
}
