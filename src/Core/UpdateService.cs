namespace GardaVio.Core;

/// <summary>프로그램 버전 정보.</summary>
public static class UpdateService
{
    public static string CurrentVersionText() =>
        typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
