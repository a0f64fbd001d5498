using Newtonsoft.Json;namespace SNIAndYarp.Models{public class DownloadSSlModel{public string CertificateCrt{get;set;}public string CaBundleCrt{get;set;}public string PrivateKey{get;set;}}}
