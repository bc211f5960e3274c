/*
 * Feeds the material's _tTime with real time since startup times factor, wrapped by a period
 * rebuilt each frame from _SpeedX, _SpeedY and the _MainTex tiling; zero speeds count as 1, so the
 * division never hits zero.
 */
using UnityEngine;

public class ShaderTime : MonoBehaviour
{
	public Material mt;

	public float factor = 0.05f;

	private float speedY;

	private float speedX;

	private Vector2 mTexTiling;

	public float mod = 1f;

	private void Start()
	{
		if (mt == null)
		{
			mt = GetComponent<Renderer>().material;
			speedY = mt.GetFloat("_SpeedY");
			speedY = (speedY != 0f) ? speedY : 1f;
			speedX = mt.GetFloat("_SpeedX");
			speedX = (speedX != 0f) ? speedX : 1f;
			mTexTiling = mt.GetTextureScale("_MainTex");
			mod = 1f / speedX / speedY * mTexTiling.x * mTexTiling.y;
			mod /= factor;
		}
	}

	private void Update()
	{
		if (mt)
		{
			speedY = mt.GetFloat("_SpeedY");
			speedY = (speedY != 0f) ? speedY : 1f;
			speedX = mt.GetFloat("_SpeedX");
			speedX = (speedX != 0f) ? speedX : 1f;
			mTexTiling = mt.GetTextureScale("_MainTex");
			mod = 1f / speedX / speedY * mTexTiling.x * mTexTiling.y;
			mod /= factor;
			// Example: speeds 2 and 1, tiling 1×1 and factor 0.05 give mod 0.5 / 0.05 = 10, so
			// _tTime climbs from 0 to 10 and wraps.
			mt.SetFloat("_tTime", Time.realtimeSinceStartup * factor % mod);
		}
	}
}
