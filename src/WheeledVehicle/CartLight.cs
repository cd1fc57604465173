/*
 * Wraps a spot light added to a given transform. When that transform has a renderer with a
 * material, it also swaps the material's shader so the part looks lit while the light is on. The
 * three shaders are looked up once for the class. enabled switches between the self-illuminated
 * shader and the bumped or plain specular one chosen in the constructor.
 */
using KSP;
using UnityEngine;

namespace SyveTo.WheeledVehicle {
	public class CartLight
	{
		static private Shader lightShader = Shader.Find("Self-Illumin/Specular");
		static private Shader metalShader = Shader.Find("KSP/Specular");
		static private Shader bumpShader = Shader.Find("KSP/Bumped Specular");
	
		private Transform mParent = null;
		private Light mLight = null;
		private bool bumped = false;
		
		public CartLight (Transform t)
		{
			mParent = t;
			mLight = mParent.gameObject.AddComponent<Light>();
			mLight.transform.parent = mParent;
			mLight.type = LightType.Spot;
            mLight.renderMode = LightRenderMode.ForcePixel;  // for map view
            mLight.shadows = LightShadows.None;
            // The light skips layers 16 and 31 and affects every other layer.
            mLight.cullingMask = ~(1 << 16 | 1 << 31);
            // Starts off; turning it on goes through enabled, which also changes the shader.
            mLight.enabled = false;
            // bumped only records whether t's material has a _BumpMap texture. Without a renderer
            // and material, only the light is kept.
            bumped = t.renderer != null && t.renderer.material != null && t.renderer.material.GetTexture ("_BumpMap") != null;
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
		
		public float range
		{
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
				// Angles outside (0, 360) make it a point light and leave the stored spot angle
				// unchanged. For example, 0 or 360 gives a point light and 45 gives a 45 degree
				// spot.
				if (value <= 0 || value >= 360) {
	                mLight.type = LightType.Point;
	            } else {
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
				// Without a renderer and material only the light is switched.
				if (mParent.renderer == null || mParent.renderer.material == null)
					return;
				mParent.renderer.material.shader = value ? lightShader : (bumped ? bumpShader : metalShader);
				// The material colour is set to the light's colour on every set, whether on or
				// off.
				mParent.renderer.material.color = color;
			}
		}
	}
}
