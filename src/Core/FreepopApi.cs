/*
 * Plain mutable holders for server results: a download grant with modes, price, URL and magic
 * values, an upload token with server paths, and a finalize result with indexes. Strings start
 * empty and the array starts empty, so no field starts null.
 */
namespace GardaVio.Core;

public sealed class PcDownloadResult
{
    public int Id;
    public int UpMode;
    public int DnMode;
    public long LogId;
    public int SellPrice;
    public string Url = "";
    public string Msg = "";
    public int[] MagicPds = Array.Empty<int>();
    public string DealCode = "";
}

public sealed class UploadToken
{
    public int Id;
    public int Fsid;
    public int ThumbsN;
    public string Url = "";
    public string UpsizeUrl = "";
    public string Realpath = "";
    public string ServerName = "";
    public string Msg = "";
}

public sealed class FinalizeResult
{
    public int Id;
    public long Afindex;
    public long Cindex;
    public int ThumbsN;
    public string Realpath = "";
    public string Msg = "";
}
