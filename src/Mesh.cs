/*
 * Plain holder for three GPU object handles, a vertex count and a float.
 */
namespace AuroraSaver
{
    /// <summary>GPU mesh handles.</summary>
    class Mesh
    {
        public uint Vao, Vbo, Ibo;
        public int Verts;
        public float Norm;
    }
}
