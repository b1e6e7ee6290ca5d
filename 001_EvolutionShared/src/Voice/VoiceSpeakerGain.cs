/*
 * Pairs a voice name with a float gain value.
 */
namespace Evolution.Shared.Voice
{
    public sealed class VoiceSpeakerGain
    {
        public string VoiceName { get; set; } = string.Empty;
        public float Gain { get; set; }
    }
}
