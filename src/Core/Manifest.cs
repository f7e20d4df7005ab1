using System.Collections.Generic;

namespace GardaVio.Core;

// DownloadList XML:
//
// <DownloadList userid="…" port="29999" fpversion="…">
//   <File name="movie.mp4" type="FILE" filesize="1048576"
//         fphash_1m="…" club_id="…" fp_file_info="…" fp_file_uploader="…"
//         daf_index="" af_index="" c_index="" md5sum=""
//         is_mureka="" pass_level="0" nosendlog="0"/>
// </DownloadList>
public sealed class Manifest
{
    public string FileServer = "";
    public string UserId = "";
    /// <summary>
    /// 29999 is used when the manifest gives no port.
    /// </summary>
    public int Port = FreepopClient.DefaultPort;
    public string FpVersion = "";
    public string UserPass = "";        // hashed password; never displayed
    public List<ManifestFile> Files = new();
}

public sealed class ManifestFile
{
    public string Name = "";
    public string Type = "FILE";
    public long Size;
    public int? DrmCode;
    public string Hash1m = "";          // fphash_1m
    public string ClubId = "";          // club_id
    public string Title = "";
    public string FpFileInfo = "";      // fp_file_info
    public string DAfIndex = "";        // daf_index ("F"/"E"/"" = packet)
    public string AfIndex = "";         // af_index
    public string CIndex = "";          // c_index
    public string Md5Sum = "";          // md5sum (may be empty)
    public string Uploader = "";        // fp_file_uploader
    public string Mi = "";
    public string Idx = "";
    public string CheckMureka = "";     // is_mureka
    public string PassLevel = "0";      // pass_level
    public string NoSendLog = "0";      // nosendlog
    public string FileServerIp = "";

    /// <summary>
    /// The match ignores case; every other type is treated as a file.
    /// </summary>
    public bool IsFolder => Type.Equals("FOLDER", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Space-separated, so a name containing spaces cannot be told apart from the other arguments
    /// by splitting.
    /// </summary>
    public string DownloadArgs => $"{ClubId} {FpFileInfo} {Uploader} {Name}";

    // daf_index selects the download method: "F" = flat, "E" = free,
    // anything else = packet.
    public FreepopClient.DownloadVerb Verb => DAfIndex switch
    {
        "F" => FreepopClient.DownloadVerb.Flat,
        "E" => FreepopClient.DownloadVerb.Free,
        _ => FreepopClient.DownloadVerb.Packet,
    };
}
