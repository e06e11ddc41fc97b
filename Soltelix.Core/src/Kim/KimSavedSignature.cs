using System.Text.Json;
using System.Text.Json.Serialization;
using Soltelix.Core.Sync;
namespace Soltelix.Core.Kim
{
    /// <summary>
    /// 저장된 서명 — { PngBase64, SavedUtc } JSON으로 저장하고 읽어요.
    /// </summary>
    public sealed record KimSavedSignature(string PngBase64, DateTime SavedUtc)
    {
        /// <summary>저장 키.</summary>
        public const string Key = "kim.signature";

        /// <summary>그림이 있나(자료 산출).</summary>
        public bool HasPicture => !string.IsNullOrEmpty(PngBase64);

        /// <summary>JSON 직렬화.</summary>
        public string ToJson() => SyncJson.Serialize(this);

        /// <summary>JSON에서 파싱 — 널·빈·손상이면 null(결측은 서명이 아니에요).</summary>
        public static KimSavedSignature? Parse(string? json)
        {
            // Blank or whitespace-only JSON means no signature was saved, so it returns null
            // without trying to parse.
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                return SyncJson.Deserialize<KimSavedSignature>(json!);
            }
            catch
            {
                // Any deserialization failure, including malformed JSON, counts as no signature
                // and is not passed on to the caller.
                return null;
            }
        }
    }
}
