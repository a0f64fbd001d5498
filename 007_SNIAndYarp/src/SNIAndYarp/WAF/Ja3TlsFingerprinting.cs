using System.Collections.Concurrent;
using SNIAndYarp.WAF.Config;

namespace SNIAndYarp.WAF;
    
/// <summary>
/// Values rise in order, from 0 for None to 4 for Critical.
/// </summary>
public enum Ja3ThreatLevel { None, Low, Medium, High, Critical }

#region Enums

/// <summary>
/// WAF aksiyonu — trafiğin geçip geçmeyeceğini belirler.
/// </summary>
public enum WafAction
{
    Allow,
    Log,
    Challenge,
    Block,
    Drop,
    Captcha
}

#endregion Enums
