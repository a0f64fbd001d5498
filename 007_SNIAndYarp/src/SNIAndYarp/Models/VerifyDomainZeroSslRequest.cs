namespace SNIAndYarp.Models{public class VerifyDomainZeroSslRequest{public VerifyDomainZeroSslRequest(string method){validation_method = method;}public string validation_method{get;set;}}}
