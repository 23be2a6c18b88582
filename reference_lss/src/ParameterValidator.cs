/*
 * Parses a JSON parameter set and checks it the way the Login and Sign pages need. It checks which
 * keys are present and allowed, the clientflow value and the timestamp's age. It also checks a
 * SHA-256 digest over the sorted parameters and an RSA signature over that digest, made with the
 * key of the included certificate. Keys are kept twice, lowercased for lookups and in their
 * original case for building the digest input. With null input both dictionaries stay empty and
 * every presence check fails. ValidateDigest must run before ValidateSignature.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;




namespace reference_lss
{
   public class ParameterValidator
    {

       /// <summary>
       /// Filled by ValidateDigest from params_digest and read by ValidateSignature; null until
       /// ValidateDigest runs.
       /// </summary>
       private string Base64Digest;
       private string jsonstring;
       protected Dictionary<string, string> Parameters= new Dictionary<string, string>();
       protected Dictionary<string, string> CasedParameters = new Dictionary<string, string>();

       public ParameterValidator(string jsonstring)
        {
            this.jsonstring = jsonstring;

            if (jsonstring == null)
            {
                return;
            }

            JObject o = JObject.Parse(jsonstring);

            foreach (var entry in o)
            {

                // Two keys differing only in case collide after ToLower and make Add throw
                // ArgumentException.
                Parameters.Add(entry.Key.ToLower(), entry.Value.ToString());
                CasedParameters.Add(entry.Key, entry.Value.ToString());

            }

        }

        public bool HasOnlyLegalLoginParameters()
        {

            var legalParameters = new List<string>() { "clientflow", "timestamp", "requestissuer", "sp_cert", "language", "params_digest", "digest_signature" };

                // Every key must be on the list and clientflow must be exactly "login"; "Login" or
                // a missing clientflow fails.
                bool foundAll = Parameters.Keys.All(parameter => legalParameters.Contains(parameter));
                string thevalue;
                Parameters.TryGetValue("clientflow", out thevalue);
                foundAll = foundAll && thevalue != null && thevalue.Equals("login");
           
            return foundAll;
        }

        public bool HasOnlyLegalSignParameters()
        {

            var legalParameters = new List<string>() { "clientflow", "timestamp", "requestissuer", "sp_cert", "signtext", "signtext_uri", "signtext_transformation_id", "signtext_transformation", "signtext_monospacefont", "signtext_format", "sign_properties", "language", "params_digest", "digest_signature" };
            
                bool foundAll = Parameters.Keys.All(parameter => legalParameters.Contains(parameter));
                string thevalue;
                Parameters.TryGetValue("clientflow", out thevalue);
                foundAll = foundAll && thevalue != null && thevalue.Equals("sign");
            
            return foundAll;
        }
        
        public bool HasMandatoryLoginParameters()
        {

            var mandatoryParameters = new List<string>() { "clientflow", "timestamp", "requestissuer", "sp_cert", "params_digest", "digest_signature" };

            return mandatoryParameters.All(mandatoryParameter => this.Parameters.ContainsKey(mandatoryParameter));
        }

        public bool HasMandatorySignParameters()
        {

            // Same keys as the login check; Sign.aspx separately requires signtext.
            var mandatoryParameters = new List<string>() { "clientflow", "timestamp", "requestissuer", "sp_cert", "params_digest", "digest_signature" };

            return mandatoryParameters.All(mandatoryParameter => this.Parameters.ContainsKey(mandatoryParameter));
        }
        public bool IsTimeStampValid()
        {
            String base64Timestamp;
            Parameters.TryGetValue("timestamp", out base64Timestamp);

            // Callers run this after the mandatory check, since a missing timestamp reaches
            // ValidateTimestamp as null and Convert.FromBase64String throws.
            return ValidateTimestamp(base64Timestamp);
        }


        public string GetParameter(string key)
        {
            string value;
            // Lowercasing the key lets callers ask for "Signtext" and still find "signtext"; a
            // missing key gives null.
            Parameters.TryGetValue(key.ToLower(), out value);
            return value;
        }
        protected byte[] CalculateDigest(byte[] data)
        {

            return SHA256.Create().ComputeHash(data);

        }

        public bool ValidateDigest()
        {

            byte[] normalizedBytes = GetNormalizedParameters();

            byte[] calculatedDigestBytes = CalculateDigest(normalizedBytes);

            string calculatedDigestBase64 = Convert.ToBase64String(calculatedDigestBytes);
            // Keeps params_digest in the Base64Digest field for ValidateSignature; the comparison
            // is exact and case-sensitive.
            Parameters.TryGetValue("params_digest", out Base64Digest);

            return calculatedDigestBase64.Equals(Base64Digest);
        }

        public bool ValidateSignature()
        {
            string base64EncodedSpCert;

            Parameters.TryGetValue("sp_cert", out base64EncodedSpCert);


            // Only a null value or a length that is not a multiple of 4 returns false here; other
            // malformed base64 still throws FormatException when decoded.
            if (base64EncodedSpCert == null || base64EncodedSpCert.Length % 4 != 0)
            {

                return false;

            }

            string base64DigestSignature;

            Parameters.TryGetValue("digest_signature", out base64DigestSignature);

            if (base64DigestSignature == null || base64DigestSignature.Length % 4 != 0)
            {
                return false;
            }

            byte[] rawSPSignature = Convert.FromBase64String(base64DigestSignature);

            string base64CalculatedDigest;
            Parameters.TryGetValue("params_digest", out base64CalculatedDigest);

            if (base64CalculatedDigest == null || base64CalculatedDigest.Length % 4 != 0)
            {
                return false;
            }

            byte[] unsignedRaw = Convert.FromBase64String(Base64Digest);

            X509Certificate2 certificate = new X509Certificate2(Convert.FromBase64String(base64EncodedSpCert));
            // A certificate whose public key is not RSA makes this line throw.
            RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)certificate.PublicKey.Key;

            // The signature must be a PKCS#1 RSA signature over the SHA-256 digest bytes stored by
            // ValidateDigest, not over the parameters themselves.
            return rsa.VerifyHash(unsignedRaw, CryptoConfig.MapNameToOID("SHA256"), rawSPSignature);

        }
        /// <summary>
        /// Sorts the original-case keys case-insensitively, leaves out params_digest and
        /// digest_signature, and joins each key and value with no separators before UTF-8 encoding:
        /// {"Timestamp":"T","clientflow":"login","params_digest":"D"} gives
        /// "clientflowloginTimestampT".
        /// </summary>
        protected byte[] GetNormalizedParameters()
        {


            StringBuilder stringBuilder = new StringBuilder();
            // The comparer follows the current culture, so key order can depend on the server's
            // culture settings.
            var sortedDict = new SortedDictionary<string,string>(CasedParameters, System.StringComparer.CurrentCultureIgnoreCase);

            foreach (KeyValuePair<string, string> kvp in sortedDict)
            {
                string fieldtype = kvp.Key.ToLower();
                if (!( fieldtype.Equals("digest_signature") || fieldtype.Equals("params_digest")))
                {
                    stringBuilder.Append(kvp.Key + kvp.Value);
                }
            }

            return new UTF8Encoding().GetBytes(stringBuilder.ToString());
        }
        private static long UnixTime()
        {

            DateTime startTime = new DateTime(1970, 1, 1, 0, 0, 0);
            TimeSpan t = DateTime.UtcNow - startTime;

            return (long)(t.TotalSeconds);
        }
        /// <summary>
        /// Accepts either a decimal Unix time in seconds or text of the form yyyy-MM-dd HH:mm:ss
        /// followed directly by a zzz offset such as +01:00. The value counts as valid while it is
        /// less than 3 minutes old; text matching neither form is rejected. Input that is not
        /// base64 throws FormatException instead of returning false.
        /// </summary>
        public static bool ValidateTimestamp(string base64Timestamp)
        {


            string ASCIITimestamp = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64Timestamp));

            DateTime utcnow = DateTime.UtcNow;



            long unixTimeStamp;

            if (Int64.TryParse(ASCIITimestamp, out unixTimeStamp))
            {

                // Example: a timestamp of 1000 passes while UnixTime() is 1179 (1180 > 1179) and
                // fails from 1180 on.
                return (unixTimeStamp + 180) > UnixTime();
            }
            else
            {

                DateTime isoUtcTime;

                if (DateTime.TryParseExact(ASCIITimestamp, "yyyy-MM-dd HH:mm:sszzz", CultureInfo.InvariantCulture,
                                                                        DateTimeStyles.None, out isoUtcTime))
                {
                    // Converted to UTC so the offset in the text decides the instant; 3 minutes
                    // match the 180 seconds above.
                    return isoUtcTime.ToUniversalTime().AddMinutes(3) > utcnow;
                }
            }

            return false;
        }
    }
}
