/*
 * Holds tunable combat and physics values in the serializable nested Settings class, with an
 * inline default for each field; the outer class only wraps it. Copy overwrites the receiver's
 * fields from another instance, so a Settings object can take on another's values in place while
 * keeping its identity.
 */
using UnityEngine;
using System;

namespace Melvorio
{
    public class GamePhysicsSettings
    {
        [System.Serializable]
        public class Settings
        {
            public float gravity = 1;
            public float gamespeed = 1;
            public float damage = 1;

            public float clangLagFrames = 3;
            public float clangPowerLagFrames = 10;
            public float grabClangReboundFrames = 20;
            public float grabClangPush = 1;
            public float normalBeatByPowerReboundFrames = 30;
            public float di = 18;

            /// <summary>
            /// These three windows are whole-number ints, while the other frame-style values such
            /// as the lag and rebound frames are floats.
            /// </summary>
            public int blockTimingWindow = 10;
            public float blockGoodReduceStun = 0.8f;
            public float blockGoodReducePush = 0.5f;
            public float blockPerfectLagFrames = 15;
            public float blockProjectilePerfectLagFrames = 3;

            public int techWindow = 40;
            public int techLockout = 20;

            public float archHitStun = 30;

            public float knockbackBlendFallSpeedValue = 1.8f;

            public float crowdPushStrength = 0.064f;

            /// <summary>
            /// Lists every field explicitly, so a field added to Settings must also be added here
            /// or a copy keeps the receiver's old value for it; s must not be null.
            /// </summary>
            public void Copy(Settings s)
            {
                gravity = s.gravity;
                gamespeed = s.gamespeed;
                damage = s.damage;

                clangLagFrames = s.clangLagFrames;
                clangPowerLagFrames = s.clangPowerLagFrames;
                grabClangReboundFrames = s.grabClangReboundFrames;
                grabClangPush = s.grabClangPush;
                normalBeatByPowerReboundFrames = s.normalBeatByPowerReboundFrames;
                di = s.di;

                blockTimingWindow = s.blockTimingWindow;
                blockGoodReduceStun = s.blockGoodReduceStun;
                blockGoodReducePush = s.blockGoodReducePush;
                blockPerfectLagFrames = s.blockPerfectLagFrames;
                blockProjectilePerfectLagFrames = s.blockProjectilePerfectLagFrames;

                techWindow = s.techWindow;
                techLockout = s.techLockout;

                archHitStun = s.archHitStun;

                knockbackBlendFallSpeedValue = s.knockbackBlendFallSpeedValue;

                crowdPushStrength = s.crowdPushStrength;
            }
        }
    }
}
