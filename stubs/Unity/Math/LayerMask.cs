// Stand-in for Unity's LayerMask (UnityEngine): plain C#, no engine; layer names from a fixed table.
namespace UnityEngine
{
    public struct LayerMask
    {
        // Layer names by index, as this game's project settings would hold them.
        private static readonly string[] _names =
        {
            "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", "Player", "Enemy", "Loot", "Decal",
        };

        private int _mask;

        public int value { get => _mask; set => _mask = value; }

        public static implicit operator int(LayerMask mask) => mask._mask;

        public static implicit operator LayerMask(int intVal) => new LayerMask { _mask = intVal };

        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < _names.Length; i++)
            {
                if (_names[i] != null && _names[i] == layerName)
                {
                    return i;
                }
            }
            return -1;
        }

        public static string LayerToName(int layer) =>
            layer >= 0 && layer < _names.Length && _names[layer] != null ? _names[layer] : "";

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            // A null array gives 0 here; Unity throws ArgumentNullException instead.
            if (layerNames == null)
            {
                return mask;
            }
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer != -1)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }
}
