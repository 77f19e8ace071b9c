/*
 * Plays a random clip whenever the particle system's live count drops, treating a lost particle as
 * a hit. While emitting, each frame either plays at the last recorded particle position or, if
 * there was no drop, records the first particle's position. When emission stops the count resets
 * to 0, so no sound plays for that drop.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
    public class ParticlesHitAudio : MonoBehaviour
    {
        [SerializeField]
        private ParticleSystem _particleSystem;

        [SerializeField]
        private List<AudioSource> _audioSources;

        [SerializeField]
        private List<AudioClip> _audiosList;

        private int _maxParticles = 1;

        private ParticleSystem.Particle[] _particles = new ParticleSystem.Particle[1];

        private int _lastParticlesCount;

        private int _particlesOffset;

        private Vector3 _lastParticlePosition;

        private int _lastAudioSourceIndex;

        private void Update()
        {
            if (_particleSystem != null)
            {
                if (_particleSystem.isEmitting)
                {
                    int particleCount = _particleSystem.particleCount;
                    if (particleCount < _lastParticlesCount)
                    {
                        // At most one sound per frame, however many particles were lost.
                        PlayRandomSFX(_lastParticlePosition);
                    }
                    else if (_particleSystem.GetParticles(_particles, _maxParticles, _particlesOffset) > 0)
                    {
                        _lastParticlePosition = _particles[0].position;
                    }
                    _lastParticlesCount = particleCount;
                }
                else
                {
                    _lastParticlesCount = 0;
                }
            }
        }

        private void PlayRandomSFX(Vector3 hitPosition)
        {
            // Random.Range with ints excludes the upper bound, so every clip index in the list can
            // come out.
            int index = Random.Range(0, _audiosList.Count);
            // Sources are used round-robin; with the pre-increment the first sound uses source 1,
            // or 0 when there is a single source.
            _lastAudioSourceIndex++;
            if (_lastAudioSourceIndex >= _audioSources.Count)
            {
                _lastAudioSourceIndex = 0;
            }
            _audioSources[_lastAudioSourceIndex].transform.localPosition = hitPosition;
            _audioSources[_lastAudioSourceIndex].clip = _audiosList[index];
            _audioSources[_lastAudioSourceIndex].Play();
        }
    }
}
