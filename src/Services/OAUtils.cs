using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using static JalnoRel.OAIRSOpenAPIDesktop.Services.OALocalData;

namespace JalnoRel.OAIRSOpenAPIDesktop.Services
{
    /// <summary>
    /// Paths, the log, the result file for the calling program, the parameter string and the
    /// helpers that the services share.
    /// </summary>
    public static class OAUtils
    {
        private static string _logFilePath;
        private static string _resultFilePath;
        private static string _jalnoRelFolder;
        private static string _jalnoRelFileDATName;

        public static void SetLogFilePath(string folder, string fileName)
        {
            _logFilePath = Path.Combine(folder, fileName);
        }

        public static void SetResultFilePath(string folder, string fileName)
        {
            _resultFilePath = Path.Combine(folder, fileName);
        }

        public static void SetJalnoRelFilePath(string folder)
        {
            _jalnoRelFolder = folder;
        }

        /// <summary>
        /// The host program's file, which ConstDef scans for its markers.
        /// </summary>
        public static string GetJalnoRelFilePath()
        {
            return Path.Combine(_jalnoRelFolder, "JalnoRel.exe");
        }

        /// <summary>
        /// Each company keeps its tokens in a file of its own, beside the host program's file.
        /// </summary>
        public static void SetJalnoRelFileDATName(int companyNumber)
        {
            _jalnoRelFileDATName = $"JalnoRelIRS{companyNumber}.dat";
        }

        public static string GetJalnoRelFileDATPath()
        {
            return Path.Combine(_jalnoRelFolder, _jalnoRelFileDATName);
        }

        /// <summary>
        /// type: "D" debug, "E" error, "I" information.
        /// </summary>
        public static void AddToLog(string text, string type = "D")
        {
            File.AppendAllText(_logFilePath, $"{DateTime.Now:dd/MM/yyyy HH:mm:ss} {type} {text}{Environment.NewLine}");
        }

        public static void RemoveResultToOALocalFile()
        {
            if (File.Exists(_resultFilePath))
                File.Delete(_resultFilePath);
        }

        /// <summary>
        /// UTF-8: line 1 is the status number, line 2 the confirmation number or the error
        /// description.
        /// </summary>
        public static void WrithResultToOALocal(ResultToOALocal result)
        {
            File.WriteAllLines(_resultFilePath, new[] { ((int)result.StatusResultToOALocal).ToString(),
                result.ConfirmationNumberOrErrorDescription });
        }

        /// <summary>
        /// "KEY=VALUE;KEY=VALUE": each piece is split at its first '=', and a value may be empty.
        /// Returns null when there is no pair or a piece has no '='.
        /// </summary>
        public static Dictionary<string, string> ParseStringParametersToDictionary(string text)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            foreach (string piece in text.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int separator = piece.IndexOf('=');
                if (separator < 0)
                    return null;
                parameters[piece.Substring(0, separator)] = piece.Substring(separator + 1);
            }
            return parameters.Count == 0 ? null : parameters;
        }

        /// <summary>
        /// The tax authority's document code for a local document type; 0 for a type it does not
        /// approve.
        /// </summary>
        public static int GetIRSCodeAccDocByOALocalDocType(TDocumentTypes docType)
        {
            switch (docType)
            {
                case TDocumentTypes.dtInvoice:
                case TDocumentTypes.dtInvoiceDeal:
                    return 305;
                case TDocumentTypes.dtInvoiceReceipt:
                    return 320;
                case TDocumentTypes.dtInvoiceCredit:
                case TDocumentTypes.dtInvoiceDealCredit:
                    return 330;
                default:
                    return 0;
            }
        }

        public static string GetPaymentDate(string text)
        {
            return text;
        }

        public static bool CheckIsNumber(string text)
        {
            return !string.IsNullOrEmpty(text) && text.All(char.IsAsciiDigit);
        }

        public static string Base64Encode(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// AES-GCM with the key's bytes; the Base64 text holds the nonce, the tag and the cipher
        /// text, so Decrypt under another key throws instead of returning garbage.
        /// </summary>
        public static string Encrypt(string text, string key)
        {
            byte[] plain = Encoding.UTF8.GetBytes(text);
            byte[] nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
            byte[] tag = new byte[AesGcm.TagByteSizes.MaxSize];
            byte[] cipher = new byte[plain.Length];
            using (AesGcm aes = new AesGcm(Encoding.ASCII.GetBytes(key), tag.Length))
                aes.Encrypt(nonce, plain, cipher, tag);
            return Convert.ToBase64String(nonce.Concat(tag).Concat(cipher).ToArray());
        }

        public static string Decrypt(string text, string key)
        {
            byte[] data = Convert.FromBase64String(text);
            int nonceSize = AesGcm.NonceByteSizes.MaxSize, tagSize = AesGcm.TagByteSizes.MaxSize;
            byte[] plain = new byte[data.Length - nonceSize - tagSize];
            using (AesGcm aes = new AesGcm(Encoding.ASCII.GetBytes(key), tagSize))
                aes.Decrypt(data.AsSpan(0, nonceSize), data.AsSpan(nonceSize + tagSize), data.AsSpan(nonceSize, tagSize), plain);
            return Encoding.UTF8.GetString(plain);
        }
    }
}
