/*
 * Serializable request for importing pins: protocol, world, seed and player ids, and pins each
 * with name, type, position array and checked flag.
 */
namespace ValheimWayfinder {
    using System;

    [Serializable]
    public sealed class ImportedPoint {
        public string name;
        public string type;
        public double[] position;
        public bool isChecked;
    }

    [Serializable]
    public sealed class PinImportRequest {
        public int protocol;
        public string worldId;
        public string seed;
        public string playerId;
        public ImportedPoint[] pins;
    }
}
