/*
 * Plain data types: a username and password pair, the request and response shapes of a
 * certificate-ordering API, and a local record of one domain's certificate. Each Newtonsoft
 * JsonProperty attribute maps a PascalCase property to the snake_case field name used on the wire.
 * The response type nests a Validation object. That object holds email choices and other
 * validation methods, each keyed by name.
 */
using System;
using System.Collections.Generic;

namespace SNIAndYarp.Models
{
    public class BasicAuthenticationModel
    {
        public string Username { get; set; }

        public string Password { get; set; }
    }

    /// <summary>
    /// Request body for creating a certificate; the JsonProperty names decide the serialized field
    /// names, so renaming a C# property does not change the payload.
    /// </summary>
    public class CreateCertificateZeroSslRequest
    {
        [Newtonsoft.Json.JsonProperty("certificate_domains")]
        public string CertificateDomains { get; set; }

        [Newtonsoft.Json.JsonProperty("certificate_csr")]
        public string CertificateCsr { get; set; }

        /// <summary>
        /// Sent as a JSON number, not a boolean, because the property type is int.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("strict_domains")]
        public int StrictDomains { get; set; }
    }

    public class CreateCertificateZeroSslResponse
    {
        [Newtonsoft.Json.JsonProperty("id")]
        public string Id { get; set; }

        [Newtonsoft.Json.JsonProperty("type")]
        public string Type { get; set; }

        [Newtonsoft.Json.JsonProperty("common_name")]
        public string CommonName { get; set; }

        /// <summary>
        /// Kept as one string; IssueAsync reads the same field as a comma-separated list of
        /// hostnames.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("additional_domains")]
        public string AdditionalDomains { get; set; }

        [Newtonsoft.Json.JsonProperty("created")]
        public string Created { get; set; }

        [Newtonsoft.Json.JsonProperty("expires")]
        public string Expires { get; set; }

        [Newtonsoft.Json.JsonProperty("status")]
        public string Status { get; set; }

        [Newtonsoft.Json.JsonProperty("validation_type")]
        public string ValidationType { get; set; }

        [Newtonsoft.Json.JsonProperty("validation_emails")]
        public string ValidationEmails { get; set; }

        [Newtonsoft.Json.JsonProperty("replacement_for")]
        public string ReplacementFor { get; set; }

        /// <summary>
        /// Nested object; null when the response has no "validation" field.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("validation")]
        public Validation Validation { get; set; }
    }

    public class Validation
    {
        [Newtonsoft.Json.JsonProperty("email_validation")]
        public Dictionary<string, List<string>> EmailValidation { get; set; }

        /// <summary>
        /// One entry per named method; IssueAsync walks these entries through the raw JObject
        /// rather than through this type.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("other_methods")]
        public Dictionary<string, OtherMethodsContent> OtherMethods { get; set; }
    }

    public class OtherMethodsContent
    {
        [Newtonsoft.Json.JsonProperty("file_validation_url_http")]
        public string FileValidationUrlHttp { get; set; }

        [Newtonsoft.Json.JsonProperty("file_validation_url_https")]
        public string FileValidationUrlHttps { get; set; }

        /// <summary>
        /// A list of lines; IssueAsync joins them with "\n" to form the file body it registers as a
        /// challenge answer.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("file_validation_content")]
        public List<string> FileValidationContent { get; set; }

        [Newtonsoft.Json.JsonProperty("cname_validation_p1")]
        public string CnameValidationP1 { get; set; }

        [Newtonsoft.Json.JsonProperty("cname_validation_p2")]
        public string CnameValidationP2 { get; set; }
    }

    /// <summary>
    /// Local record tying a certificate id and private key to a domain id and host, with
    /// verification flag, validity dates and the last error text.
    /// </summary>
    public class DomainCertificate
    {
        public string Id { get; set; }

        public long DomainId { get; set; }

        public string Host { get; set; }

        public bool IsVerify { get; set; }

        public DateTime CreateDate { get; set; }

        public DateTime ExpireDate { get; set; }

        public string Error { get; set; }

        public string PrivateKey { get; set; }
    }
}
