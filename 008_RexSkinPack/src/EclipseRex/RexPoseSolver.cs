/*
 * Solves, per leg, a two-bone inverse-kinematics chain whose hip follows the platform bone and
 * whose foot follows a driver bone's contact point, and places the plant helper relative to
 * FlowerBase. The constructor precomputes the bind inverses and the plant correction once. Solve
 * takes driver matrices in author space keyed by bone name and returns helper matrices keyed by
 * helper name. It also reports how far each leg's target had to be clamped to stay reachable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RexSkinPack;

namespace EclipseRex {
    public sealed class RexPoseSolver {
        public sealed class Leg { public string Label, Driver; public V3 Hip, Knee, Foot, ContactLocal, ContactIdle; public M4 UpperRest,LowerRest,FootRest,IdleDriverInverse; }
        public readonly Leg[] Legs; private readonly M4 rootBindInverse, platformBindInverse, plantCorrection;
        public RexPoseSolver(Leg[] legs, M4 rootBind, M4 platformBind, M4 idlePlatform, M4 idleFlower, M4 plantRest) {
            Legs=legs; rootBindInverse=rootBind.Inverse(); platformBindInverse=platformBind.Inverse();
            // This equals idleFlower⁻¹·idlePlatform·platformBind⁻¹·plantRest, so at the idle
            // flower pose the plant lands at idlePlatform·platformBind⁻¹·plantRest.
            plantCorrection=(idlePlatform.Inverse()*idleFlower).Inverse()*platformBindInverse*plantRest;
        }
        public Dictionary<string,M4> Solve(Dictionary<string,M4> native, out double[] reachErrors) {
            // Root and platform become motions relative to their bind poses.
            M4 root=native["ROOT"]*rootBindInverse; M4 platform=native["PlatformBase"]*platformBindInverse; M4 rootInv=root.Inverse();
            Dictionary<string,M4> result=new Dictionary<string,M4>(); reachErrors=new double[Legs.Length];
            for (int i=0;i<Legs.Length;i++) {
                Leg l=Legs[i]; V3 hip=platform.Point(l.Hip); M4 driver=native[l.Driver];
                // The contact point's offset from its idle position, in root space, is damped on x
                // and y. For example, (2,1,3) becomes (1.1,0.55,3), and for the RearC leg it
                // becomes (0,0.55,3).
                V3 a=rootInv.Point(driver.Point(l.ContactLocal))-l.ContactIdle; if (l.Label=="RearC") a.x=0d; a.x*=0.55; a.y*=0.55;
                V3 target=root.Point(l.Foot+a)-hip; double raw=target.Length; V3 dir=target.Unit();
                double L1=(l.Knee-l.Hip).Length, L2=(l.Foot-l.Knee).Length;
                // The distance is clamped inside the reachable annulus. With L1=3, L2=2 and raw=7,
                // d is about 5 and the error is about 2.
                double d=Math.Max(Math.Abs(L1-L2)+1e-5, Math.Min(L1+L2-1e-5, raw)); reachErrors[i]=Math.Abs(raw-d);
                // The law of cosines gives the knee's distance along dir and its height off that
                // line. With L1=3, L2=2 and d=4, q=2.625 and h≈1.45.
                V3 footWorld=hip+dir*d; double q=(L1*L1-L2*L2+d*d)/(2d*d), h=Math.Sqrt(Math.Max(0d,L1*L1-q*q));
                // The bend direction is the rest hip-to-foot direction flattened to xy and made
                // perpendicular to dir. If that leaves nothing, it falls back to dir×z.
                V3 pole=root.Direction(new V3(l.Foot.x-l.Hip.x,l.Foot.y-l.Hip.y,0d)); pole=pole-dir*V3.Dot(pole,dir); if (pole.Length<1e-8) pole=V3.Cross(dir,new V3(0,0,1));
                V3 bend=hip+dir*q+pole.Unit()*h;
                // Align turns the rest segment onto the solved one, composed with the rest
                // rotation, and the joint position becomes the translation.
                M4 upper=M4.Align(l.Knee-l.Hip,bend-hip)*l.UpperRest.Rotation(); upper.Translation=hip;
                M4 lower=M4.Align(l.Foot-l.Knee,footWorld-bend)*l.LowerRest.Rotation(); lower.Translation=bend;
                // The foot turns with the driver relative to its idle rotation but sits at the
                // clamped reach point.
                M4 footPose=(driver.Rotation()*l.IdleDriverInverse*l.FootRest.Rotation()); footPose.Translation=footWorld;
                // These keys match the helper names that the rig creates and parents.
                string p="REX_Tripod_"+l.Label+"_"; result.Add(p+"Upper",upper); result.Add(p+"Lower",lower); result.Add(p+"Foot",footPose);
            }
            result.Add("REX_Plant", native["FlowerBase"]*plantCorrection);
            return result;
        }
    }
}
