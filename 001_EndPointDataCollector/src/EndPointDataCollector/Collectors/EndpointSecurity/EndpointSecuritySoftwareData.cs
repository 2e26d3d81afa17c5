/*
 * Holds one endpoint-security record as a flat set of settable properties, which Newtonsoft.Json
 * maps to and from JSON keys named in the JsonProperty attributes. Every value except Severity and
 * FileExists is a string, so the class does no parsing or checking of times, IDs, versions or
 * hashes. Callers fill the properties and the serializer writes them as a single JSON object.
 */
using System;
using Newtonsoft.Json;

namespace EndPointDataCollector.Collectors.EndpointSecurity;

/// <summary>
/// With default member serialization, every public property below is written. Nulls are included
/// too, unless the serializer settings say to ignore them.
/// </summary>
[JsonObject]
public class EndpointSecuritySoftwareData
{
	[JsonProperty("asset_guid")]
	public string AssetGuid
	{
		get;
		set;
	}

	[JsonProperty("ip_address")]
	public string IpAddress
	{
		get;
		set;
	}

	[JsonProperty("hostname")]
	public string Hostname
	{
		get;
		set;
	}

	[JsonProperty("hash_md5")]
	public string HashMD5
	{
		get;
		set;
	}

	[JsonProperty("hash_sha1")]
	public string HashSHA1
	{
		get;
		set;
	}

	[JsonProperty("hash_sha256")]
	public string HashSHA256
	{
		get;
		set;
	}

	[JsonProperty("event_id")]
	public string EventId
	{
		get;
		set;
	}

	/// <summary>
	/// This key is capitalised, unlike the other keys, so output carries "Image" exactly. On input,
	/// Newtonsoft falls back to case-insensitive name matching by default.
	/// </summary>
	[JsonProperty("Image")]
	public string Image
	{
		get;
		set;
	}

	[JsonProperty("process_name")]
	public string ProcessName
	{
		get;
		set;
	}

	[JsonProperty("parent_process_name")]
	public string ParentProcessName
	{
		get;
		set;
	}

	[JsonProperty("file_path")]
	public string FilePath
	{
		get;
		set;
	}

	[JsonProperty("parent_file_path")]
	public string ParentFilePath
	{
		get;
		set;
	}

	[JsonProperty("signature")]
	public string Signature
	{
		get;
		set;
	}

	[JsonProperty("parent_signature")]
	public string ParentSignature
	{
		get;
		set;
	}

	[JsonProperty("command_line")]
	public string CommandLine
	{
		get;
		set;
	}

	[JsonProperty("parent_command_line")]
	public string ParentCommandLine
	{
		get;
		set;
	}

	[JsonProperty("target_file_path")]
	public string TargetFilePath
	{
		get;
		set;
	}

	[JsonProperty("command_line_normalized")]
	public string CommandLineNormalized
	{
		get;
		set;
	}

	[JsonProperty("parent_command_line_normalized")]
	public string ParentCommandLineNormalized
	{
		get;
		set;
	}

	[JsonProperty("name")]
	public string Name
	{
		get;
		set;
	}

	/// <summary>
	/// The value is kept as text, so no date format is imposed. Inside this class the name DateTime
	/// binds to this property, so any code added here must write System.DateTime to mean the type.
	/// </summary>
	[JsonProperty("date_time")]
	public string DateTime
	{
		get;
		set;
	}

	[JsonProperty("product_type")]
	public string ProductType
	{
		get;
		set;
	}

	[JsonProperty("product_name")]
	public string ProductName
	{
		get;
		set;
	}

	[JsonProperty("event_type")]
	public string EventType
	{
		get;
		set;
	}

	/// <summary>
	/// As an int, a missing key leaves 0, and a non-numeric JSON value makes deserialization throw,
	/// unlike the string fields.
	/// </summary>
	[JsonProperty("severity")]
	public int Severity
	{
		get;
		set;
	}

	[JsonProperty("category")]
	public string Category
	{
		get;
		set;
	}

	[JsonProperty("data")]
	public string Data
	{
		get;
		set;
	}

	[JsonProperty("username")]
	public string Username
	{
		get;
		set;
	}

	[JsonProperty("edr_record_id")]
	public string EdrRecordId
	{
		get;
		set;
	}

	[JsonProperty("action")]
	public string Action
	{
		get;
		set;
	}

	[JsonProperty("action_detail")]
	public string ActionDetail
	{
		get;
		set;
	}

	[JsonProperty("product_version")]
	public string ProductVersion
	{
		get;
		set;
	}

	[JsonProperty("signature_version")]
	public string SignatureVersion
	{
		get;
		set;
	}

	[JsonProperty("engine_version")]
	public string EngineVersion
	{
		get;
		set;
	}

	[JsonProperty("error_code")]
	public string ErrorCode
	{
		get;
		set;
	}

	[JsonProperty("error_description")]
	public string ErrorDescription
	{
		get;
		set;
	}

	[JsonProperty("activity_id")]
	public string ActivityId
	{
		get;
		set;
	}

	[JsonProperty("detection_id")]
	public string DetectionId
	{
		get;
		set;
	}

	[JsonProperty("threat_id")]
	public string ThreatId
	{
		get;
		set;
	}

	/// <summary>
	/// The value is stored as a string, so a numeric ID is emitted as a JSON string, for example
	/// "4120" rather than 4120.
	/// </summary>
	[JsonProperty("process_id")]
	public string ProcessId
	{
		get;
		set;
	}

	[JsonProperty("event_log_channel")]
	public string EventLogChannel
	{
		get;
		set;
	}

	[JsonProperty("detail_link")]
	public string DetailLink
	{
		get;
		set;
	}

	[JsonProperty("origin")]
	public string Origin
	{
		get;
		set;
	}

	[JsonProperty("source")]
	public string Source
	{
		get;
		set;
	}

	/// <summary>
	/// A bool defaults to false, so a record whose JSON lacks this key cannot be told apart from
	/// one that reports false.
	/// </summary>
	[JsonProperty("file_exists")]
	public bool FileExists
	{
		get;
		set;
	}

	[JsonProperty("download_url")]
	public string DownloadUrl
	{
		get;
		set;
	}
}
