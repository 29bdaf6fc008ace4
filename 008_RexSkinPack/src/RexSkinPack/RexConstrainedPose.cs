/*
 * Provides double-precision vector and 4x4 matrix math for pose work. V3 holds points and
 * directions. M4 stores a row-major matrix with its translation in the last column, so Point and
 * Direction multiply column vectors. Besides products and a pivoted inverse, M4 builds special
 * transforms: a partial rotation, an orthonormal frame rebuilt from two axes, a stretch along one
 * direction, and the rotation that turns one direction onto another. Near-zero directions and
 * singular matrices throw InvalidOperationException.
 */
using System;
using System.Linq;

namespace RexSkinPack
{
    public struct V3
    {
        public double x, y, z; public V3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public static V3 operator +(V3 a, V3 b) { return new V3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static V3 operator -(V3 a, V3 b) { return new V3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static V3 operator *(V3 a, double s) { return new V3(a.x * s, a.y * s, a.z * s); }
        public double Length { get { return Math.Sqrt(x * x + y * y + z * z); } }
        /// <summary>
        /// Lengths under 1e-10 throw instead of dividing, so every caller gets a true unit vector
        /// or an exception.
        /// </summary>
        public V3 Unit() { double l = Length; if (l < 1e-10) throw new InvalidOperationException("Zero pose direction"); return this * (1 / l); }
        public static double Dot(V3 a, V3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        public static V3 Cross(V3 a, V3 b)
        { return new V3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
    }
    public sealed class M4
    {
        /// <summary>
        /// Element (r, c) lives at index r * 4 + c, so v[3], v[7] and v[11] form the translation
        /// column.
        /// </summary>
        public readonly double[] v;
        public M4() { v = new double[16]; v[0] = v[5] = v[10] = v[15] = 1; }
        /// <summary>
        /// The array is cloned, so later edits to the caller's array do not reach this matrix.
        /// </summary>
        public M4(double[] values){ if(values.Length!=16) throw new ArgumentException(); v=(double[])values.Clone(); }
        public double this[int r, int c] { get { return v[r * 4 + c]; } set { v[r * 4 + c] = value; } }
        public V3 Translation { get { return new V3(v[3], v[7], v[11]); } set { v[3]=value.x;v[7]=value.y;v[11]=value.z; } }
        public V3 Point(V3 p) { return new V3(
            v[0]*p.x+v[1]*p.y+v[2]*p.z+v[3], v[4]*p.x+v[5]*p.y+v[6]*p.z+v[7], v[8]*p.x+v[9]*p.y+v[10]*p.z+v[11]); }
        /// <summary>
        /// Only the upper 3x3 is used, so translation never moves a direction.
        /// </summary>
        public V3 Direction(V3 p) { return new V3(v[0]*p.x+v[1]*p.y+v[2]*p.z, v[4]*p.x+v[5]*p.y+v[6]*p.z, v[8]*p.x+v[9]*p.y+v[10]*p.z); }
        /// <summary>
        /// Keeps the whole upper 3x3, including any scale, and zeroes only the translation.
        /// </summary>
        public M4 Rotation() { M4 r = new M4(v); r.Translation = new V3(); return r; }
        public static M4 operator *(M4 a, M4 b)
        {
            M4 r = new M4();
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++)
            {
                double s = 0; for (int k = 0; k < 4; k++) s += a[i,k] * b[k,j];
                r[i,j]=s;
            }
            return r;
        }
        /// <summary>
        /// Gauss-Jordan elimination on the matrix joined to the identity; once the left half is
        /// reduced to the identity, the right half holds the inverse.
        /// </summary>
        public M4 Inverse()
        {
            double[,] m = new double[4,8];
            for (int r=0;r<4;r++) for (int c=0;c<4;c++) { m[r,c]=this[r,c]; m[r,c+4]=r==c?1:0; }
            for (int c=0;c<4;c++)
            {
                // Partial pivoting swaps in the row with the largest magnitude in this column to
                // limit rounding; if even the best pivot is under 1e-12, the matrix is treated as
                // singular.
                int p=c; for (int r=c+1;r<4;r++) if(Math.Abs(m[r,c])>Math.Abs(m[p,c])) p=r;
                if(Math.Abs(m[p,c])<1e-12) throw new InvalidOperationException("Singular pose matrix");
                for(int j=0;j<8;j++){double t=m[c,j];m[c,j]=m[p,j];m[p,j]=t;}
                double d=m[c,c]; for(int j=0;j<8;j++) m[c,j]/=d;
                for(int r=0;r<4;r++) if(r!=c){ double f=m[r,c]; for(int j=0;j<8;j++) m[r,j]-=f*m[c,j]; }
            }
            M4 i=new M4(); for(int r=0;r<4;r++) for(int c=0;c<4;c++) i[r,c]=m[r,c+4];
            return i;
        }
        /// <summary>
        /// Returns the given share of this matrix's rotation, with zero translation, by turning the
        /// upper 3x3 into a quaternion and scaling its angle. For example, a 90-degree turn about z
        /// gives qw = cos 45°, so the half angle is 45°. With fraction 0.5 the result uses cos
        /// 22.5°, which is a 45-degree turn.
        /// </summary>
        public M4 RotationFraction(double fraction)
        {
            if (fraction < 0 || fraction > 1) throw new ArgumentOutOfRangeException("fraction");
            // Each branch builds the quaternion from its largest component, so the divisor s stays
            // well away from zero.
            double qw, qx, qy, qz, trace = v[0] + v[5] + v[10];
            if (trace > 0) { double s = Math.Sqrt(Math.Max(0, trace + 1)) * 2; qw = s / 4; qx = (v[9] - v[6]) / s; qy = (v[2] - v[8]) / s; qz = (v[4] - v[1]) / s; }
            else if (v[0] > v[5] && v[0] > v[10]) { double s = Math.Sqrt(Math.Max(0, 1 + v[0] - v[5] - v[10])) * 2; qw = (v[9] - v[6]) / s; qx = s / 4; qy = (v[1] + v[4]) / s; qz = (v[2] + v[8]) / s; }
            else if (v[5] > v[10]) { double s = Math.Sqrt(Math.Max(0, 1 + v[5] - v[0] - v[10])) * 2; qw = (v[2] - v[8]) / s; qx = (v[1] + v[4]) / s; qy = s / 4; qz = (v[6] + v[9]) / s; }
            else { double s = Math.Sqrt(Math.Max(0, 1 + v[10] - v[0] - v[5])) * 2; qw = (v[4] - v[1]) / s; qx = (v[2] + v[8]) / s; qy = (v[6] + v[9]) / s; qz = s / 4; }
            double n = Math.Sqrt(qx*qx + qy*qy + qz*qz + qw*qw); qx/=n; qy/=n; qz/=n; qw/=n;
            // Making qw non-negative picks the shorter of the two equivalent arcs, which is at
            // most 180 degrees.
            if (qw < 0) { qx=-qx;qy=-qy;qz=-qz;qw=-qw; }
            double angle = Math.Acos(Math.Max(-1, Math.Min(1, qw)));
            // A near-zero half angle means no rotation, so the identity is returned instead of
            // dividing by zero.
            double sine = Math.Sin(angle); if (Math.Abs(sine) < 1e-9) return new M4();
            double scale = Math.Sin(angle * fraction) / sine;
            qx*=scale; qy*=scale; qz*=scale; qw=Math.Cos(angle * fraction);
            return new M4(new[]{1-2*(qy*qy+qz*qz),2*(qx*qy-qz*qw),2*(qx*qz+qy*qw),0,
                2*(qx*qy+qz*qw),1-2*(qx*qx+qz*qz),2*(qy*qz-qx*qw),0,
                2*(qx*qz-qy*qw),2*(qy*qz+qx*qw),1-2*(qx*qx+qy*qy),0,0,0,0,1});
        }
        /// <summary>
        /// Keeps the z column's direction and removes from the y column its part along z. It then
        /// derives x and a fresh y from cross products. This strips scale and shear while keeping
        /// the translation.
        /// </summary>
        public M4 RigidFrame()
        {
            V3 z = new V3(v[2], v[6], v[10]).Unit();
            V3 y = new V3(v[1], v[5], v[9]);
            y = (y - z * V3.Dot(y, z)).Unit();
            V3 x = V3.Cross(y, z).Unit(); y = V3.Cross(z, x).Unit();
            return new M4(new[] { x.x,y.x,z.x,v[3], x.y,y.y,z.y,v[7], x.z,y.z,z.z,v[11], 0,0,0,1 });
        }
        /// <summary>
        /// Builds I + (ratio - 1)uuᵀ. Distances along u are multiplied by ratio and perpendicular
        /// distances are unchanged; for u = (1,0,0) and ratio 2, only entry (0,0) becomes 2.
        /// </summary>
        public static M4 StretchAlong(V3 direction, double ratio)
        {
            if (ratio <= 0 || double.IsNaN(ratio) || double.IsInfinity(ratio)) throw new ArgumentOutOfRangeException("ratio");
            V3 u = direction.Unit();
            double[] e = { u.x, u.y, u.z }; M4 m = new M4();
            for (int r = 0; r < 3; r++) for (int c = 0; c < 3; c++) m[r,c] = (r == c ? 1 : 0) + (ratio - 1) * e[r] * e[c];
            return m;
        }
        /// <summary>
        /// Uses Rodrigues' formula I + K + K²/(1 + d), where K is the cross-product matrix of a × b
        /// and d is the cosine between the two directions.
        /// </summary>
        public static M4 Align(V3 a, V3 b)
        {
            a = a.Unit(); b = b.Unit(); double d = Math.Max(-1, Math.Min(1, V3.Dot(a, b))); M4 r = new M4();
            if (d > .999999999) return r;
            // Opposite directions make a × b vanish, so a 180-degree turn about an axis o
            // perpendicular to a is built directly as 2ooᵀ - I. The helper axis is x, except when
            // a lies close to x, where y keeps the cross product from vanishing.
            if (d < -.999999999)
            {
                V3 o = V3.Cross(a, Math.Abs(a.x) < .8 ? new V3(1,0,0) : new V3(0,1,0)).Unit(); double[] e={o.x,o.y,o.z};
                for(int i=0;i<3;i++) for(int j=0;j<3;j++) r[i,j]=2*e[i]*e[j]-(i==j?1:0); return r;
            }
            V3 vv = V3.Cross(a, b); double[,] k={{0,-vv.z,vv.y},{vv.z,0,-vv.x},{-vv.y,vv.x,0}};
            for(int i=0;i<3;i++) for(int j=0;j<3;j++){ double s=0; for(int m=0;m<3;m++) s+=k[i,m]*k[m,j]; r[i,j]=(i==j?1:0)+k[i,j]+s/(1+d); }
            return r;
        }
    }
}
