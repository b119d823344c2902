namespace XView.App.Startup;

/// <summary>두 번째 실행이 주 인스턴스에 넘기는 것: 명령 줄의 절대 경로들.</summary>
internal sealed record ActivationRequest(IReadOnlyList<string> Paths);
