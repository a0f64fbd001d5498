namespace SNIAndYarp.Services;

using SNIAndYarp.Helpers;

public class CommonService
{
    /// <summary>
    /// The write runs on a thread-pool task and the caller never awaits it, so a failure only
    /// reaches the log. Each call overwrites the file, and the loader reads only the first line.
    /// </summary>
    public static void SaveServerIdToTextFile(string serverId) => _ = Task.Run(() =>
    {
        var filePath = "serverId.txt"; // Dosya yolu

        try
        {
            using (var writer = new StreamWriter(filePath, false, System.Text.Encoding.UTF8)) // false -> Overwrite modu
            {
                writer.WriteLine(serverId);
            }
            AppLogger.LogInformation($"Socket text eklendi: {serverId}");
        }
        catch (Exception ex)
        {
            AppLogger.LogError(ex, "Port bilgisi kaydedilirken hata");
        }
    });
    
    /// <summary>
    /// Returns the first line of the file, or an empty string when the file is missing or cannot be
    /// read.
    /// </summary>
    public static string LoadServerIdFromTextFile()
    {
        var filePath = "serverId.txt"; // Dosya yolu

        try
        {
            // Dosyanın var olup olmadığını kontrol edin
            return System.IO.File.Exists(filePath) ? File.ReadAllLines(filePath).FirstOrDefault() : string.Empty;
        }
        catch (Exception ex)
        {
            AppLogger.LogError(ex, "ServerId dosyadan okunurken hata");
        }

        return string.Empty;
    }
}
