namespace AuroraSaver
{
    /// <summary>One character's frame state: position, rotation, scale, glow, calm, animation phase and tint.</summary>
    struct Pose
    {
        public V3 P;
        public Q R;
        public float S, Glow, Calm, A, Tint;
    }
}
