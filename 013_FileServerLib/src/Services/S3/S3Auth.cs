using System.Security.Cryptography;

namespace FileServerLib.Services.S3;

/// <summary>
/// The signing key, date, credential scope and signature of an AWS
/// Signature V4 request.
/// </summary>
internal sealed class S3SigningContext
{
	/// <summary>
	/// The SigV4 HMAC chain over date, region, service and "aws4_request".
	/// </summary>
	public required byte[] SigningKey { get; init; }
	public required string AmzDate { get; init; }
	public required string Scope { get; init; }
	public required string Signature { get; init; }
}

/// <summary>The parts of a request's AWS Signature V4 signature, from its headers or a presigned URL.</summary>
internal sealed class S3AuthInfo
{
	public bool Presigned { get; init; }
	public required string AccessKeyId { get; init; }
	public required string Date { get; init; }
	public required string Region { get; init; }
	/// <summary>
	/// AmzDate is the full request timestamp. Date is only the day used in the scope.
	/// </summary>
	public required string AmzDate { get; init; }
	public required DateTime RequestTimeUtc { get; init; }
	public required string[] SignedHeaders { get; init; }
	public required string Signature { get; init; }
	public required string PayloadHash { get; init; }
	public int ExpiresSeconds { get; init; }

	/// <summary>
	/// For region us-east-1 this ends in "/us-east-1/s3/aws4_request".
	/// </summary>
	public string Scope => Date + "/" + Region + "/s3/aws4_request";
}
