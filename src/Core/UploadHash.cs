using System.IO;
using System.Security.Cryptography;

namespace GardaVio.Core;

/// <summary>
/// 업로드 파일의 해시: 파일 전체의 MD5(파일 키)와 앞 1MB의 MD5(fphash_1m)를 한 번 읽어 구한다.
/// </summary>
public static class UploadHash
{
    private const int OneMb = 1024 * 1024;

    public static (string md5, string hash1m) Compute(string path, CancellationToken ct)
    {
        using var whole = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        using var head = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, OneMb);
        var buf = new byte[OneMb];
        long read = 0;
        int n;
        while ((n = fs.Read(buf, 0, buf.Length)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            whole.AppendData(buf, 0, n);
            if (read < OneMb) head.AppendData(buf, 0, (int)Math.Min(n, OneMb - read));
            read += n;
        }
        return (Convert.ToHexStringLower(whole.GetHashAndReset()), Convert.ToHexStringLower(head.GetHashAndReset()));
    }
}
