// Game stand-in: positions, vectors and math helpers.
namespace Vintagestory.API.MathTools
{
    [ProtoBuf.ProtoContract]
    public class BlockPos : IEquatable<BlockPos>
    {
        [ProtoBuf.ProtoMember(1)] public int X;
        [ProtoBuf.ProtoMember(2)] public int Y;
        [ProtoBuf.ProtoMember(3)] public int Z;
        [ProtoBuf.ProtoMember(4)] public int dimension;
        public BlockPos() { }
        public BlockPos(int x, int y, int z) { X = x; Y = y; Z = z; }
        public BlockPos(int x, int y, int z, int dim) { X = x; Y = y; Z = z; dimension = dim; }
        public int InternalY => Y;
        public BlockPos Copy() => new(X, Y, Z, dimension);
        public BlockPos Set(int x, int y, int z) { X = x; Y = y; Z = z; return this; }
        public BlockPos Add(int dx, int dy, int dz) { X += dx; Y += dy; Z += dz; return this; }
        public BlockPos AddCopy(int dx, int dy, int dz) => new(X + dx, Y + dy, Z + dz, dimension);
        public BlockPos AddCopy(BlockFacing facing) => AddCopy(facing.Normali.X, facing.Normali.Y, facing.Normali.Z);
        public BlockPos UpCopy(int l = 1) => AddCopy(0, l, 0);
        public BlockPos DownCopy(int l = 1) => AddCopy(0, -l, 0);
        public BlockPos Up(int l = 1) { Y += l; return this; }
        public BlockPos Down(int l = 1) { Y -= l; return this; }
        public Vec3d ToVec3d() => new(X, Y, Z);
        public Vec3f ToVec3f() => new(X, Y, Z);
        public Vec3i ToVec3i() => new(X, Y, Z);
        public int ManhattenDistance(BlockPos p) => Math.Abs(X - p.X) + Math.Abs(Y - p.Y) + Math.Abs(Z - p.Z);
        public float DistanceTo(BlockPos p) => (float)Math.Sqrt((double)(X - p.X) * (X - p.X) + (double)(Y - p.Y) * (Y - p.Y) + (double)(Z - p.Z) * (Z - p.Z));
        public double DistanceTo(double x, double y, double z) => Math.Sqrt((X - x) * (X - x) + (Y - y) * (Y - y) + (Z - z) * (Z - z));
        public bool Equals(BlockPos o) => o is not null && X == o.X && Y == o.Y && Z == o.Z && dimension == o.dimension;
        public override bool Equals(object obj) => obj is BlockPos p && Equals(p);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z, dimension);
        public override string ToString() => X + ", " + Y + ", " + Z;
        public static bool operator ==(BlockPos a, BlockPos b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(BlockPos a, BlockPos b) => !(a == b);
    }

    public class Vec3d
    {
        public double X, Y, Z;
        public Vec3d() { }
        public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vec3d Set(double x, double y, double z) { X = x; Y = y; Z = z; return this; }
        public Vec3d Set(Vec3d o) => Set(o.X, o.Y, o.Z);
        public Vec3d Add(double x, double y, double z) { X += x; Y += y; Z += z; return this; }
        public Vec3d Add(Vec3d o) => Add(o.X, o.Y, o.Z);
        public Vec3d AddCopy(double x, double y, double z) => new(X + x, Y + y, Z + z);
        public Vec3d AddCopy(Vec3d o) => AddCopy(o.X, o.Y, o.Z);
        public Vec3d SubCopy(Vec3d o) => new(X - o.X, Y - o.Y, Z - o.Z);
        public static Vec3d operator -(Vec3d a, Vec3d b) => a.SubCopy(b);
        public Vec3d Mul(double f) { X *= f; Y *= f; Z *= f; return this; }
        public Vec3d Clone() => new(X, Y, Z);
        public double Length() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public Vec3d Normalize() { var l = Length(); if (l > 0) { X /= l; Y /= l; Z /= l; } return this; }
        public double DistanceTo(Vec3d o) => Math.Sqrt(SquareDistanceTo(o));
        public double DistanceTo(double x, double y, double z) => Math.Sqrt((X - x) * (X - x) + (Y - y) * (Y - y) + (Z - z) * (Z - z));
        public double SquareDistanceTo(Vec3d o) => (X - o.X) * (X - o.X) + (Y - o.Y) * (Y - o.Y) + (Z - o.Z) * (Z - o.Z);
        public double HorizontalSquareDistanceTo(Vec3d o) => (X - o.X) * (X - o.X) + (Z - o.Z) * (Z - o.Z);
        public BlockPos AsBlockPos => new((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z));
        public Vec3f ToVec3f() => new((float)X, (float)Y, (float)Z);
        public override string ToString() => $"{X}, {Y}, {Z}";
    }

    public class Vec3f
    {
        public float X, Y, Z;
        public Vec3f() { }
        public Vec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public Vec3f Set(float x, float y, float z) { X = x; Y = y; Z = z; return this; }
        public float Length() => (float)Math.Sqrt(X * X + Y * Y + Z * Z);
        public Vec3f Clone() => new(X, Y, Z);
        public Vec3d ToVec3d() => new(X, Y, Z);
    }

    public class Vec3i
    {
        public int X, Y, Z;
        public Vec3i() { }
        public Vec3i(int x, int y, int z) { X = x; Y = y; Z = z; }
    }

    public class Vec2f { public float X, Y; public Vec2f() { } public Vec2f(float x, float y) { X = x; Y = y; } }

    /// <summary>4x4 matrices as column-major float arrays.</summary>
    public static class Mat4f
    {
        public static float[] Create() => [1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1];

        public static float[] Translate(float[] output, float[] input, float[] translate)
        {
            float x = translate[0], y = translate[1], z = translate[2];
            if (output != input) Array.Copy(input, output, 12);
            for (int i = 0; i < 4; i++) output[12 + i] = input[i] * x + input[4 + i] * y + input[8 + i] * z + input[12 + i];
            return output;
        }
    }

    public class Vec2i { public int X, Y; public Vec2i() { } public Vec2i(int x, int y) { X = x; Y = y; } }
    public class Vec2d { public double X, Y; public Vec2d() { } public Vec2d(double x, double y) { X = x; Y = y; } }
    public class Vec4f { public float R, G, B, A; public Vec4f() { } public Vec4f(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; } }

    public class BlockFacing
    {
        public static readonly BlockFacing NORTH = new("north", new Vec3i(0, 0, -1));
        public static readonly BlockFacing EAST = new("east", new Vec3i(1, 0, 0));
        public static readonly BlockFacing SOUTH = new("south", new Vec3i(0, 0, 1));
        public static readonly BlockFacing WEST = new("west", new Vec3i(-1, 0, 0));
        public static readonly BlockFacing UP = new("up", new Vec3i(0, 1, 0));
        public static readonly BlockFacing DOWN = new("down", new Vec3i(0, -1, 0));
        public static readonly BlockFacing[] ALLFACES = [NORTH, EAST, SOUTH, WEST, UP, DOWN];
        public static readonly BlockFacing[] HORIZONTALS = [NORTH, EAST, SOUTH, WEST];
        public string Code { get; }
        public Vec3i Normali { get; }
        private BlockFacing(string code, Vec3i n) { Code = code; Normali = n; }
        public static BlockFacing FromCode(string code) => ALLFACES.FirstOrDefault(f => f.Code == code?.ToLowerInvariant());
        public override string ToString() => Code;
    }

    public class Cuboidf
    {
        public float X1, Y1, Z1, X2, Y2, Z2;
        public Cuboidf() { }
        public Cuboidf(float x1, float y1, float z1, float x2, float y2, float z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; }
    }

    public class Cuboidi
    {
        public int X1, Y1, Z1, X2, Y2, Z2;
        public Cuboidi() { }
        public Cuboidi(int x1, int y1, int z1, int x2, int y2, int z2) { X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2; }
        public bool Contains(BlockPos p) => p.X >= X1 && p.X <= X2 && p.Y >= Y1 && p.Y <= Y2 && p.Z >= Z1 && p.Z <= Z2;
    }

    public static class GameMath
    {
        public const float PI = (float)Math.PI;
        public const float TWOPI = (float)(Math.PI * 2);
        public const float DEG2RAD = (float)(Math.PI / 180);
        public const float RAD2DEG = (float)(180 / Math.PI);
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static double Clamp(double v, double min, double max) => v < min ? min : v > max ? max : v;
        public static float Lerp(float a, float b, float t) => a + (b - a) * t;
        public static double Lerp(double a, double b, double t) => a + (b - a) * t;
        public static float Sqrt(float v) => (float)Math.Sqrt(v);
        public static double Sqrt(double v) => Math.Sqrt(v);
        public static int Mod(int k, int n) => ((k % n) + n) % n;
        public static float Mod(float k, float n) => ((k % n) + n) % n;
        public static float Sin(float v) => (float)Math.Sin(v);
        public static float Cos(float v) => (float)Math.Cos(v);
    }

    public class NatFloat
    {
        public float avg, var;
        public NatFloat(float avg, float var) { this.avg = avg; this.var = var; }
        public static NatFloat createUniform(float avg, float var) => new(avg, var);
        public float nextFloat() => avg + var * (float)(Random.Shared.NextDouble() * 2 - 1);
    }
}
