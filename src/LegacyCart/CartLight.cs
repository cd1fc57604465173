/*
 * Attaches a spot light to a transform, disabled at first, and swaps that transform's material
 * shader to match the light's state. The constructor records whether the material has a _BumpMap
 * texture. The enabled setter then picks the self-illuminated shader while lit, and the bumped or
 * plain specular shader while dark, copying the light colour onto the material. The other
 * properties pass straight through to the Unity Light.
 */
using UnityEngine;

namespace SyveTo.LegacyCart {
    public class CartLight {
        /// <summary>
        /// The shaders are looked up once, when the class is first used, and are shared by every
        /// instance.
        /// </summary>
        private static Shader lightShader = Shader.Find("Self-Illumin/Specular");
        private static Shader metalShader = Shader.Find("KSP/Specular");
        private static Shader bumpShader = Shader.Find("KSP/Bumped Specular");

        Transform mParent;
        Light mLight;
        bool bumped = false;

        public CartLight(Transform t) {
            mParent = t;
            mLight = mParent.gameObject.AddComponent<Light>();
            mLight.transform.parent = mParent;
            mLight.type = LightType.Spot;
            mLight.renderMode = LightRenderMode.ForcePixel;
            mLight.shadows = LightShadows.None;
            mLight.cullingMask = ~(1 << 31) & ~(1 << 16); // ignore layer 31 and 16
            mLight.enabled = false;

            // Without the light, a material carrying a _BumpMap texture uses the bumped shader,
            // otherwise the plain specular one. A transform without a renderer keeps only the light.
            bumped = t.renderer != null
                && t.renderer.material != null
                && t.renderer.material.GetTexture("_BumpMap") != null;
            if (t.renderer != null && t.renderer.material != null)
                mParent.renderer.material.shader = bumped ? bumpShader : metalShader;
        }

        public Color color {
            get {
                return mLight.color;
            }
            set {
                mLight.color = value;
            }
        }

        public float range {
            get {
                return mLight.range;
            }
            set {
                mLight.range = value;
            }
        }

        public float intensity {
            get {
                return mLight.intensity;
            }
            set {
                mLight.intensity = value;
            }
        }

        public float spotAngle {
            get {
                return mLight.spotAngle;
            }
            set {
                // Angles of 0 or less, or 360 or more, turn the light into a point light and leave
                // the stored spot angle unchanged. Any angle in between sets the angle and
                // restores the spot type.
                if (value <= 0 || value >= 360) {
                    mLight.type = LightType.Point;
                }
                else {
                    mLight.spotAngle = value;
                    mLight.type = LightType.Spot;
                }
            }
        }

        public bool enabled {
            get {
                return mLight.enabled;
            }
            set {
                mLight.enabled = value;
                if (mParent.renderer == null || mParent.renderer.material == null)
                    return;
                mParent.renderer.material.shader = value ? lightShader : bumped ? bumpShader : metalShader;
                // The material tint follows the current light colour on each toggle, so a colour
                // change shows on the material only after the next enabled assignment.
                mParent.renderer.material.color = color;
            }
        }
    }
}
