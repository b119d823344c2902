using System.Text.Json;
using System.Text.Json.Serialization;

namespace XView.App.Settings;

/// <summary>
/// 열거형 설정 한 칸을 이름으로 쓰고, 읽을 때 모르는 이름이나 값이면 예외 대신 기본값(0 번 멤버)을
/// 준다. 다른 판이 쓴 값 하나 때문에 설정 파일 전체를 잃지 않도록.
/// </summary>
public sealed class LenientEnumConverter<T> : JsonConverter<T> where T : struct, Enum
{
    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                // Names are matched without case.
                return Enum.TryParse(reader.GetString(), ignoreCase: true, out T named) && Enum.IsDefined(named)
                    ? named
                    : default;
            case JsonTokenType.Number:
                // Files written before names were used hold the numeric value.
                return reader.TryGetInt32(out int number) && Enum.IsDefined(typeof(T), number)
                    ? (T)Enum.ToObject(typeof(T), number)
                    : default;
            default:
                reader.Skip();
                return default;
        }
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString());
}
