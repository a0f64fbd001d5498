/*
 * Carries the file server's reply on whether a user is signed in, with their name, the page title
 * and which write actions they may perform.
 */
namespace WelleLia.Models.FileServer;

public class IsAuthResponseModel
{
    public string? Title { get; set; }
    public bool IsAuth { get; set; }
    public string? UserName { get; set; }
    public bool CanCreateNewFolder { get; set; }
    public bool CanUploadFile { get; set; }
    public bool CanMoveToFolder { get; set; }
    public bool CanRename { get; set; }
    public bool CanDelete { get; set; }
}
