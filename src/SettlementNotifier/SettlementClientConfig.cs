/*
 * Client border settings with defaults: borders shown, reveal distance 48, strength 1.
 */

namespace belvarex.SettlementNotifier {
    public class SettlementClientConfig {
        public bool ShowBorders { get; set; } = true;
        public float BorderRevealDistance { get; set; } = 48f;
        public float BorderStrength { get; set; } = 1f;
    }
}
