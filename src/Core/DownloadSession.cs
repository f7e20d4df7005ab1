namespace GardaVio.Core;

/// <summary>사이트가 넘겨 준 세션: 웹 호스트, 사용자, 작업 번호, 자격 증명.</summary>
public sealed record DownloadSession(string Host, string User, string JobId, string Cred);
