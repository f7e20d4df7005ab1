namespace GardaVio.Core;

// The <UploadList> payload:
// <UploadList userid="…" userpass="…" dir="…" fpversion="…" port="29999"
//   server_script="…" serverip="…">
//   <File pi="…" mi="…" idx="…" fsid="…" filename="…">
// </UploadList>
public sealed class UploadTarget
{
    /// <summary>
    /// Fields default to "" rather than null so they can go straight into forms and escaped URLs.
    /// </summary>
    public string Host = "";
    public string User = "";        // userid
    public string UserPass = "";
    // The destination into which bytes are written (pi/mi/idx).
    public string Pi = "";
    public string Mi = "";
    public string Idx = "";
    public string Fsid = "";
    // Display path of the destination ("folder1/folder2" or "").
    public string Dir = "";
    public string ServerIp = "";
    public string CheckMureka = "";   // <File is_mureka>
    /// <summary>
    /// Kept as text like the XML attribute; "0" is the default when the attribute is absent.
    /// </summary>
    public string PassLevel = "0";    // <File pass_level>
    public string NoSendLog = "0";    // <File nosendlog>
    public string Title = "";
}
