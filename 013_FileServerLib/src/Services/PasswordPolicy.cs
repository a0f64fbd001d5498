namespace FileServerLib.Services;

/// <summary>Rules a new password must meet; set from FileServerConfig at registration.</summary>
public class PasswordPolicy
{
    public int MinLength { get; set; } = 8;
    public bool RequireDigit { get; set; }
    public bool RequireMixedCase { get; set; }
    public bool RequireSymbol { get; set; }

    /// <summary>A one-line description of the rules, for forms.</summary>
    public string Hint()
    {
        var parts = new List<string> { $"at least {MinLength} characters" };
        if (RequireDigit) parts.Add("a digit");
        if (RequireMixedCase) parts.Add("upper- and lowercase letters");
        if (RequireSymbol) parts.Add("a symbol");
        return "Use " + string.Join(", ", parts) + ".";
    }

    /// <summary>Null when the password meets the policy, else the reason it does not.</summary>
    public string? Validate(string? password)
    {
        if (string.IsNullOrEmpty(password) || password.Length < MinLength)
            return $"Password must be at least {MinLength} characters long";
        if (RequireDigit && !password.Any(char.IsDigit))
            return "Password must contain a digit";
        if (RequireMixedCase && (!password.Any(char.IsUpper) || !password.Any(char.IsLower)))
            return "Password must contain both upper- and lowercase letters";
        if (RequireSymbol && password.All(char.IsLetterOrDigit))
            return "Password must contain a symbol";
        return null;
    }
}
