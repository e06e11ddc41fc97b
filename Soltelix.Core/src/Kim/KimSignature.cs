using System.Text.Json;
using System.Text.Json.Serialization;
using Soltelix.Core.Sync;
namespace Soltelix.Core.Kim
{
    /// <summary>
    /// 서명 1개 — 종류, 사용자, 표시 이름, PNG(Base64), 서명 시각.
    /// </summary>
    public sealed class KimSignature
    {
        /// <summary>
        /// Base64 text is about 4/3 of the byte count, so 300000 bytes is roughly 400000 characters
        /// of PngBase64.
        /// </summary>
        public const int MaxPngBytes = 300000;

        public KimSignatureKind Kind { get; set; }
        public string DisplayName { get; set; } = "";
        public string PngBase64 { get; set; } = "";
        public Guid UserId { get; set; }
        public DateTime SignedUtc { get; set; }
    }
}
