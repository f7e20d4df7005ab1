namespace GardaVio.Core;

/// <summary>업로드 경로 CP 정보 결과.</summary>
public sealed record UploadCpInfo(int Status, int Price, string CpId, string Subject, int Gubun, string CpGubun);
