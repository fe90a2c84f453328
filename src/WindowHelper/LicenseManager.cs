/*
 * Decides whether this machine holds a valid license. CheckEdidInfo scans connected displays' EDID
 * data for an accepted manufacturer and model pair and builds an identifier from it. The
 * license-file check loads a signed file, decrypts its payload with AES-256-CBC, verifies an RSA
 * SHA-256 signature and an expiry time, and matches the embedded hardware address against the
 * caller's identifiers. Most failures are logged and turned into a null or false result rather
 * than thrown.
 */
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DepthTransformer.Properties;
using Org.BouncyCastle.OpenSsl;
using DisplayMapLib;

namespace DepthTransformer.WindowHelper
{
    /// <summary>
    /// The signature is verified over the decrypted JSON text, not over this base64 payload.
    /// </summary>
    public class SignedLicense
    {
        public string license;//license base64
        public string signature;//签名
    }
    public static class LicenseManager
    {
        /// <summary>
        /// Returns on the first matching display, so with several matches only the first found is
        /// used; the result is (null, false) when none matches or no displays are reported.
        /// </summary>
        public static (string, bool) CheckEdidInfo()
        {
            string serialNumber = null;
            bool found = false;
            Edid[] edids = Edid.Get();
            for (int i = 0; i < edids.Length; i++)
            {
                // The separator is logged between displays, never before the first.
                if (i != 0)
                {
                    NLogService.WriteLine("==========");
                }
                EdidDetail detail = edids[i].GetDetail();
                if (detail != null)
                {
                    NLogService.WriteLog("厂商：" + detail.Manufacturer + " SN:" + detail.SN + " model:" + detail.Model);
                    // Each field must equal one of two accepted values exactly, with
                    // case-sensitive comparison.
                    if ((detail.Manufacturer == "CALMERIX" || detail.Manufacturer == "IFP") && (detail.Model == "IFP Display" || detail.Model == "3D Display"))
                    {
                        // Manufacturer and serial are joined by a hyphen; for example,
                        // manufacturer "M" and serial "123" give "M-123".
                        serialNumber = detail.Manufacturer + "-" + detail.SN;
                        found = true;
                        break;
                    }
                }
                else
                    NLogService.WriteLog("read edid failed!");
            }
            return (serialNumber, found);
        }

        /// <summary>
        /// Returns the decrypted hardware address and true only when the signature verifies, expiry
        /// has not passed and the address equals one entry of sns. Any exception gives (null,
        /// false).
        /// </summary>
        public static (string, bool) checkTencentLicese(string gameLicFile, List<string> sns)
        {
            try
            {
                SignedLicense license = GetGameLic(gameLicFile);
                bool licenseFound = false;
                bool pass = false;
                string decryptStr = null;
                if (license != null)
                {
                    // DecryptAES256CBC uses this string's UTF-8 bytes directly as the AES key, so
                    // its byte length sets the key size.
                    string AES_KEY = Resources._aesKey;//aes256 key解密
                    string publicKeyPem = Resources.pem;
                    string licenseJson = DecryptAES256CBC(license.license, AES_KEY);

                    // GetValue returns null for an absent property, so a missing field throws on
                    // ToString and lands in the catch below.
                    JObject licenseObj = JObject.Parse(licenseJson);
                    decryptStr = licenseObj.GetValue("hardware_address").ToString();
                    NLogService.WriteLog("descrypt hardware_address:" + decryptStr);
                    string expirationDate = licenseObj.GetValue("expiration_date").ToString();
                    // The signature must have been made over exactly these decrypted bytes.
                    licenseFound = VerifySignature(publicKeyPem, licenseJson, license.signature);
                    NLogService.WriteLog(string.Format("VerifySignature:{0}", licenseFound));

                    long curTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    NLogService.WriteLog($"curTimestamp:{curTimestamp} s,expiration_date:{expirationDate} s");
                    // expiration_date is compared as Unix seconds, and the license holds through
                    // that second itself: with expiry 1000, a current time of 1000 passes and 1001
                    // fails.
                    licenseFound = licenseFound && !(curTimestamp > int.Parse(expirationDate));//在截止日期前
                    NLogService.WriteLog(string.Format("check license:{0}", licenseFound));
                }

                // Address matching runs even if the signature or expiry check failed; the two
                // outcomes are only combined in the return.
                if (decryptStr != null)
                {
                    foreach (var item in sns)
                    {
                        NLogService.WriteLog("check hardware_address(" + item + " == " + decryptStr + ")?");
                        // Plain string equality: exact and case-sensitive.
                        if (item == decryptStr)
                        {
                            pass = true;
                            NLogService.WriteLog("check hardware_address(" + item + "):true");
                            break;
                        }
                    }
                }
                if (!pass)
                    NLogService.WriteLog("check hardware_address:failed");

                // The decrypted address is returned even when the overall result is false.
                return (decryptStr, pass && licenseFound);
            }
            catch (Exception ex)
            {
                NLogService.WriteLog("checkTencentLicese error:" + ex.Message);
            }
            return (null, false);
        }

        // AES解密
        public static string DecryptAES256CBC(string encryptedBase64, string keystring)
        {
            // The decoded input is a 16-byte IV followed by ciphertext; for example, 48 decoded
            // bytes give the IV plus 32 bytes, which is two AES blocks. Fewer than 16 bytes makes
            // the copy throw.
            byte[] key = Encoding.UTF8.GetBytes(keystring);
            // 将Base64字符串转换为字节数组
            byte[] fullCipherBytes = Convert.FromBase64String(encryptedBase64);
            // 提取IV（前16字节）
            byte[] iv = new byte[16];
            Array.Copy(fullCipherBytes, iv, 16);
            // 提取密文（后面的字节）
            byte[] cipherText = new byte[fullCipherBytes.Length - 16];
            Array.Copy(fullCipherBytes, 16, cipherText, 0, cipherText.Length);
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    using (var msDecrypt = new MemoryStream(cipherText))
                    {
                        using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        {
                            // StreamReader decodes the plaintext as UTF-8 unless a byte-order mark
                            // says otherwise.
                            using (var srDecrypt = new StreamReader(csDecrypt))
                            {
                                return srDecrypt.ReadToEnd();
                            }
                        }
                    }
                }
            }
        }

        // 读取并解析许可证文件
        public static SignedLicense GetGameLic(string licFile)
        {
            // Returns null on any failure, including a missing file, invalid JSON or an absent
            // "license" or "signature" property; each case is logged.
            try
            {
                // 读取文件内容
                string fileContent = File.ReadAllText(licFile);

                // 解析JSON
                JObject jsonObject = Newtonsoft.Json.Linq.JObject.Parse(fileContent);
                SignedLicense license = new SignedLicense();
                license.license = jsonObject.GetValue("license").ToString();
                license.signature = jsonObject.GetValue("signature").ToString();

                return license;
            }
            catch (FileNotFoundException)
            {
                // 文件不存在
                NLogService.WriteLog("error:文件不存在！");
            }
            catch (Exception ex)
            {
                // 其他Exception
                NLogService.WriteLog("erroe:读取文件时出错: " + ex.Message);
            }
            return null; ;
        }
        // 导入RSA私钥
        public static RSA ImportRsaPrivateKey(string privateKeyXml)
        {
            // Loads a key in the .NET XML key format; the returned RSA object belongs to the
            // caller.
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(privateKeyXml);
            return rsa;
        }

        // 签名验证
        public static bool VerifySignature(string publicKeyPem, string data, string signatureBase64)
        {
            try
            {
                RsaKeyParameters publicKeyParam;
                // If the PEM holds anything other than a bare RSA public key, for example a key
                // pair, the cast throws and the method returns false.
                var reader = new PemReader(new StringReader(publicKeyPem));
                publicKeyParam = (RsaKeyParameters)reader.ReadObject();

                // ToByteArrayUnsigned drops the sign byte a BigInteger may carry, matching the
                // unsigned big-endian form RSAParameters expects.
                var rsaParams = new RSAParameters
                {
                    Modulus = publicKeyParam.Modulus.ToByteArrayUnsigned(),
                    Exponent = publicKeyParam.Exponent.ToByteArrayUnsigned()
                };

                using (var rsa = RSA.Create())
                {
                    rsa.ImportParameters(rsaParams);
                    var dataBytes = Encoding.UTF8.GetBytes(data);
                    var signature = Convert.FromBase64String(signatureBase64);
                    // The check uses PKCS#1 v1.5 padding with a SHA-256 hash of the UTF-8 bytes of
                    // data.
                    return rsa.VerifyData(dataBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception ex)
            {
                // 验证失败返回false，打印异常便于调试
                NLogService.WriteLog("签名验证失败: " + ex.Message);
                // A bad PEM or bad base64 also ends here, so it cannot be told apart from a
                // signature mismatch.
                return false;
            }
        }

        // 判断当前日期是否已经晚于2026年7月9日
        public static bool IsCurrentDateLaterThanLimit()
        {
            // Only the local calendar date is compared, so the result is false on the limit day
            // itself and true from the next day on.
            DateTime currentDate = DateTime.Today;
            NLogService.WriteLog("currentDate:" + currentDate.ToString());
            DateTime startdate = new DateTime(2026, 7, 9);
            return currentDate > startdate;
        }
    }
}
