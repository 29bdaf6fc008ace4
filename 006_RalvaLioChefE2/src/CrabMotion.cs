/*
 * Adds one native motion candidate per frame that cross-fades an idle clip and a scuttle clip from
 * the bank, weighted by the owning body's horizontal ground speed.
 */
using System.Collections.Generic;
using Eclipse.AdvancedSkins;
using RoR2;
using UnityEngine;

namespace RalvaLioChefE2;

public sealed class CrabMotion : ISkinMotionSource
{
    readonly Animator animator;
    readonly MotionBank bank;
    double idlePhase, walkPhase;
    float blend;
    bool disposed;

    public CrabMotion(Animator animator, MotionBank bank) { this.animator = animator; this.bank = bank; }

    public void Observe(List<NativeMotionCandidate> candidates, System.Collections.Generic.HashSet<string> replaced)
    {
        if (disposed || !animator) return;
        CharacterBody body = CrabActor.Resolve(animator);
        // Speed stays zero when the body is airborne, dead or unresolved, so the blend falls back
        // to idle.
        float speed = 0;
        if (body && body.characterMotor && body.characterMotor.isGrounded && body.healthComponent && body.healthComponent.alive)
        {
            Vector3 v = body.characterMotor.velocity;
            v.y = 0; speed = v.magnitude;
        }
        // Clamping delta time to 0.1 s keeps a frame hitch from making the phases jump.
        float dt = Mathf.Min(Time.deltaTime, 0.1f);
        // The idle phase advances by the frame's fraction of the idle clip's duration.
        idlePhase += dt / bank.Find("idle").Duration;
        // The walk rate is 0.18 per unit of speed, capped at 1.8 from speed 10 upward; for
        // example, speed 5 advances 0.9 per second.
        walkPhase += dt * Mathf.Min(speed * .18f, 1.8f);
        // The blend moves 6 per second, so a full switch takes about a sixth of a second; speeds
        // above 0.15 aim at walking.
        blend = Mathf.MoveTowards(blend, speed > .15f ? 1 : 0, dt * 6f);
        candidates.Add(new NativeMotionCandidate
        {
            SourceLayer = -1, SourceRank = 1000,
            Motion = new MotionLayer
            {
                Group = "body", Priority = 1, Blend = default(MotionBlend),
                Samples = new[]
                {
                    new WeightedMotion { Clip = bank.Find("idle"), Time = idlePhase, Weight = 1 - blend, Token = "chef-idle" },
                    new WeightedMotion { Clip = bank.Find("scuttle"), Time = walkPhase, Weight = blend, Token = "chef-scuttle" }
                }
            }
        });
    }

    public void Dispose() => disposed = true;
}
