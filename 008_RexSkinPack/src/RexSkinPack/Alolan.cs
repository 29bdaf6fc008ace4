/*
 * Converts a dictionary of named native M4 poses into a dictionary of poses keyed by REX rig
 * names, and bundles per-skin settings with a solver factory. RexPoseSolver.Solve runs in a fixed
 * order: a two-segment solve for each leg relative to the ROOT and PlatformBase poses, then the
 * REX_Plant pose, then rigid parts placed from that plant result, then attachments, then stretched
 * links. The constructor computes inverses and corrections once from the bind and idle poses, and
 * Solve reuses them on every call. Later stages read poses that earlier stages added, so the stage
 * order matters.
 */
namespace RexSkinPack
{
    public sealed class RexPoseSolver
    {
        /// <summary>
        /// Hip, Knee and Foot are rest positions that fix both segment lengths. A MaxLowerExtension
        /// above 1 lets the lower segment stretch. LowerRigidRest and FootSupport are optional, and
        /// each adds work only when set.
        /// </summary>
        public sealed class Leg { public string Label; public string Driver; public V3 Hip, Knee, Foot, ContactLocal, ContactIdle; public M4 UpperRest, LowerRest, LowerRigidRest, FootRest, IdleDriverInverse; public double MaxLowerExtension=1.0; public V3[] FootSupport; }
        public sealed class RigidPart { public string Name; public string Driver; public M4 Rest, IdleRelativeInverse; public double RotationScale=1.0; }
        /// <summary>
        /// When MountDriver is null, only Driver, DriverBindInverse, AnchorRest and Rest are used.
        /// Otherwise the Mount fields take over, and MountRotationScale scales the child's relative
        /// rotation.
        /// </summary>
        public sealed class RigidAttachment { public string Name; public string Driver; public M4 Rest, DriverBindInverse, AnchorRest, MountDriverIdleInverse, DriverRelativeIdleInverse, MountRest; public string MountDriver; public double MountRotationScale=0.2; }
        /// <summary>
        /// EndHelper, when set, names an entry that Solve has already added to its output, and
        /// EndDriver is then ignored.
        /// </summary>
        public sealed class DrivenLink { public string Name; public string StartDriver; public M4 Rest, EndHelperRestInverse; public string EndHelper, EndDriver; public V3 StartLocal, EndLocal, RestStart, RestEnd; }
        public bool RigidPlant, AnchorPlantToPlatform, UseAirborneRetraction;
        /// <summary>
        /// Read only when UseAirborneRetraction is true, and clamped to the range 0 to 1 wherever
        /// it is used.
        /// </summary>
        public double AirborneWeight;
        public readonly Leg[] Legs;
        public RigidPart[] Parts = System.Array.Empty<RigidPart>();
        public RigidAttachment[] Attachments = System.Array.Empty<RigidAttachment>();
        public DrivenLink[] Links = System.Array.Empty<DrivenLink>();
        public double PlantRotationScale=1.0;
        private readonly M4 rootBindInverse,platformBindInverse,plantCorrection,plantRestInverse,flowerBasis,flowerBasisInverse,platformIdleBasis,platformIdleBasisInverse,flowerRelativeIdleInverse,plantRest;
        /// <summary>
        /// Precomputes every inverse that Solve needs. plantCorrection chains the inverted idle
        /// flower-to-platform relation, the inverted platform bind and plantRest, so native
        /// FlowerBase times it yields the unanchored plant.
        /// </summary>
        public RexPoseSolver(Leg[] legs,M4 rootBind,M4 platformBind,M4 idlePlatform,M4 idleFlower,M4 plantRest){this.plantRest=plantRest;platformIdleBasis=idlePlatform.Rotation();platformIdleBasisInverse=platformIdleBasis.Inverse();flowerRelativeIdleInverse=(idlePlatform.Inverse()*idleFlower).Inverse();plantRestInverse=plantRest.Inverse();flowerBasis=idleFlower.Rotation();flowerBasisInverse=flowerBasis.Inverse();Legs=legs;rootBindInverse=rootBind.Inverse();platformBindInverse=platformBind.Inverse();plantCorrection=(idlePlatform.Inverse()*idleFlower).Inverse()*platformBindInverse*plantRest;}
        /// <summary>
        /// native must contain ROOT, PlatformBase, FlowerBase and every Driver that is referenced,
        /// or the indexer throws KeyNotFoundException. reachErrors gets one entry per leg: how far
        /// the requested reach was clamped.
        /// </summary>
        public System.Collections.Generic.Dictionary<string,M4> Solve(System.Collections.Generic.Dictionary<string,M4> native,out double[] reachErrors)
        {
            M4 rootPose=native["ROOT"]*rootBindInverse, platformPose=native["PlatformBase"]*platformBindInverse, toRoot=rootPose.Inverse();
            var remapped=new System.Collections.Generic.Dictionary<string,M4>();reachErrors=new double[Legs.Length];
            for(int index=0;index<Legs.Length;index++)
            {
                var leg=Legs[index];
                var hip=platformPose.Point(leg.Hip);
                var driver=native[leg.Driver];
                // The driver's contact point is expressed in root space, and its idle position is
                // subtracted, giving the foot's offset from idle.
                var contactDelta=toRoot.Point(driver.Point(leg.ContactLocal))-leg.ContactIdle;
                if(leg.Label=="RearC")contactDelta.x=0;
                // For RearC the x offset is dropped entirely. Horizontal offsets are scaled to 55
                // percent, while z passes through unscaled.
                contactDelta.x*=0.55;contactDelta.y*=0.55;
                var target=rootPose.Point(leg.Foot+contactDelta);
                var driverToIdle=driver.Rotation()*leg.IdleDriverInverse;
                if(leg.FootSupport!=null&&leg.FootSupport.Length>0)
                {
                    var up=rootPose.Direction(new V3(0,0,1)).Unit();
                    double lowestRest=double.PositiveInfinity, lowestPosed=double.PositiveInfinity;
                    // Compares the lowest rest z of the support points with their lowest height
                    // along root-up after the driver rotation. For example, rest 0 and posed -0.2
                    // raise the target by 0.2 while fully grounded.
                    foreach(var support in leg.FootSupport){lowestRest=System.Math.Min(lowestRest,support.z);lowestPosed=System.Math.Min(lowestPosed,V3.Dot(up,driverToIdle.Direction(support)));}
                    // With UseAirborneRetraction on and AirborneWeight at 1, the weight is 0, so
                    // no ground lift is applied.
                    var groundWeight=1-(UseAirborneRetraction?System.Math.Max(0,System.Math.Min(1,AirborneWeight)):0);
                    target+=up*((lowestRest-lowestPosed)*groundWeight);
                }
                var hipToTarget=target-hip;
                var requestedReach=hipToTarget.Length;
                var direction=hipToTarget.Unit();
                var upperLength=(leg.Knee-leg.Hip).Length;
                var lowerLength=(leg.Foot-leg.Knee).Length;
                var effectiveLowerLength=lowerLength;
                var airborneWeight=UseAirborneRetraction?System.Math.Max(0,System.Math.Min(1,AirborneWeight)):0;
                // Blends the extension limit toward 1 as airborne weight grows. For example, 1.5
                // with weight 0.5 gives 1.25.
                var maxLowerExtension=leg.MaxLowerExtension+((1-leg.MaxLowerExtension)*airborneWeight);
                // Stretch covers only the reach the upper segment cannot supply, plus 0.06. With
                // upper 3, lower 4, limit 1.25 and reach 8, this gives min(5, max(4, 5.06)) = 5.
                if(maxLowerExtension>1)effectiveLowerLength=System.Math.Min(lowerLength*maxLowerExtension,System.Math.Max(lowerLength,requestedReach-upperLength+0.06));
                // Keeps reach strictly inside the range that can form a triangle. With upper 3,
                // lower 4 and weight 0, a request of 8 becomes 6.99999 and its error is about
                // 1.00001. Airborne weight shrinks the maximum by up to 8 percent.
                var desiredReach=System.Math.Max(System.Math.Abs(upperLength-effectiveLowerLength)+0.00001,System.Math.Min((upperLength+effectiveLowerLength)*(1-(0.08*airborneWeight))-0.00001,requestedReach));
                reachErrors[index]=System.Math.Abs(requestedReach-desiredReach);
                var actualFoot=hip+(direction*desiredReach);
                var projectionDistance=((upperLength*upperLength)-(effectiveLowerLength*effectiveLowerLength)+(desiredReach*desiredReach))/(2*desiredReach);
                var heightSquared=System.Math.Max(0,(upperLength*upperLength)-(projectionDistance*projectionDistance));
                var drawnOrientation=rootPose.Direction(new V3(leg.Foot.x-leg.Hip.x,leg.Foot.y-leg.Hip.y,0));
                // Removes the part along the reach direction, so the knee bends toward the leg's
                // rest horizontal heading.
                drawnOrientation-=direction*V3.Dot(drawnOrientation,direction);
                // If that heading is parallel to the reach, the cross product with world z
                // supplies a bend side.
                if(drawnOrientation.Length<0.00000001)drawnOrientation=V3.Cross(direction,new V3(0,0,1));
                var knee=hip+(direction*projectionDistance)+(drawnOrientation.Unit()*System.Math.Sqrt(heightSquared));
                var upperPosed=M4.Align(leg.Knee-leg.Hip,knee-hip)*leg.UpperRest.Rotation();upperPosed.Translation=hip;
                // Stretches by effectiveLowerLength/lowerLength, so the lower segment reaches
                // actualFoot even when it is extended.
                var lowerPosed=M4.StretchAlong(actualFoot-knee,effectiveLowerLength/lowerLength)*M4.Align(leg.Foot-leg.Knee,actualFoot-knee)*leg.LowerRest.Rotation();lowerPosed.Translation=knee;
                // The foot takes the driver's rotation relative to idle and is placed at the
                // clamped foot position.
                var footPosed=driver.Rotation()*leg.IdleDriverInverse*leg.FootRest.Rotation();footPosed.Translation=actualFoot;
                // Dictionary.Add throws if two legs share a Label.
                var prefix="REX_Tripod_"+leg.Label+"_";remapped.Add(prefix+"Upper",upperPosed);remapped.Add(prefix+"Lower",lowerPosed);remapped.Add(prefix+"Foot",footPosed);
                // Same alignment as the lower segment but without the stretch.
                if(leg.LowerRigidRest!=null){var rigidLower=M4.Align(leg.Foot-leg.Knee,actualFoot-knee)*leg.LowerRigidRest.Rotation();rigidLower.Translation=knee;remapped.Add(prefix+"LowerRigid",rigidLower);}
            }
            var plant=native["FlowerBase"]*plantCorrection;
            if(AnchorPlantToPlatform)
            {
                var flowerRelative=native["PlatformBase"].Inverse()*native["FlowerBase"]*flowerRelativeIdleInverse;
                // Expresses the flower's motion relative to the platform in the idle platform
                // basis, scaled by PlantRotationScale, then places the plant at its rest point
                // carried by platformPose.
                var anchoredPlantRotation=(platformIdleBasis*flowerRelative.Rotation()*platformIdleBasisInverse).RotationFraction(PlantRotationScale);
                plant=platformPose.Rotation()*anchoredPlantRotation*plantRest.Rotation();
                plant.Translation=platformPose.Point(plantRest.Translation);
            }
            remapped.Add("REX_Plant",RigidPlant?plant.RigidFrame():plant);
            if(Parts.Length>0)
            {
                // Parts follow the stored REX_Plant, which is the rigid frame whenever RigidPlant
                // is set.
                var piv=remapped["REX_Plant"]*plantRestInverse;
                var nativePivotPlant=native["FlowerBase"].Inverse();
                // Each driver's rotation relative to native FlowerBase, minus its idle relation,
                // is scaled by RotationScale and applied about the plant.
                foreach(var part in Parts){var nativeRelative=nativePivotPlant*native[part.Driver]*part.IdleRelativeInverse;var partRotation=(flowerBasis*nativeRelative.Rotation()*flowerBasisInverse).RotationFraction(part.RotationScale);var posed=piv.Rotation()*partRotation*part.Rest.Rotation();posed.Translation=piv.Point(part.Rest.Translation);remapped.Add(part.Name,posed);}
            }
            foreach(var attachment in Attachments)
            {
                M4 posed;
                if(attachment.MountDriver!=null)
                {
                    var mount=native[attachment.MountDriver]*attachment.MountDriverIdleInverse;
                    var nativeChild=native[attachment.MountDriver].Inverse()*native[attachment.Driver]*attachment.DriverRelativeIdleInverse;
                    var mountSpace=attachment.MountDriverIdleInverse.Inverse().RigidFrame().Rotation();
                    // Rotates the child-relative rotation into mount space and keeps only
                    // MountRotationScale of it, 0.2 by default.
                    var mountRotation=(mountSpace*nativeChild.RigidFrame().Rotation()*mountSpace.Inverse()).RotationFraction(attachment.MountRotationScale);
                    posed=mount.RigidFrame().Rotation()*mountRotation*attachment.MountRest.RigidFrame().Rotation();posed.Translation=mount.Point(attachment.MountRest.Translation);
                }
                else posed=(native[attachment.Driver]*attachment.DriverBindInverse*attachment.AnchorRest).RigidFrame();
                // Both branches yield an AnchorRest-space pose, and undoing AnchorRest and
                // applying Rest gives the final pose.
                remapped.Add(attachment.Name,posed*attachment.AnchorRest.Inverse()*attachment.Rest);
            }
            foreach(var link in Links)
            {
                var start=native[link.StartDriver].Point(link.StartLocal);
                // A helper end must already be in remapped, so it must come from legs, plant,
                // parts, attachments or an earlier link.
                var end=link.EndHelper!=null?(remapped[link.EndHelper]*link.EndHelperRestInverse).Point(link.RestEnd):native[link.EndDriver].Point(link.EndLocal);
                var restVector=link.RestEnd-link.RestStart;
                var currentVector=end-start;
                // Scales along the current direction by current length over rest length, so the
                // link spans start to end.
                M4 posed=M4.StretchAlong(currentVector,currentVector.Length/restVector.Length)*M4.Align(restVector,currentVector)*link.Rest.Rotation();
                posed.Translation=start;remapped.Add(link.Name,posed);
            }
            return remapped;
        }
    }

    /// <summary>
    /// Describes one skin: a tier, an identifier and name, a factory delegate for its
    /// RexPoseSolver, an M4 named RendererToAuthor, and two colors. None of these values is read by
    /// this type itself.
    /// </summary>
    public sealed class SkinSpec
    {
        public int Tier;
        public string Id, Name;
        public System.Func<RexPoseSolver> Solver;
        public M4 RendererToAuthor;
        public UnityEngine.Color32 Top;
        public UnityEngine.Color32 Bottom;
    }
}
