namespace SNIAndYarp.Models{public class TunnelAuthSetting{public Guid TunnelId{get;set;}public string[] Path{get;set;} = Array.Empty<string>();public string LogoutPath{get;set;}}}
