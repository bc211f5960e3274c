/*
 * Gathers every material on the skinned and plain mesh renderers beneath this object, switches on
 * their shadow settings and records each material's starting _objpos_y. Each frame it then writes
 * the lowest world Y among those renderers' transforms into _objpos_y whenever that value moves.
 * Start calls refreshRenderers once; calling it again rebuilds the transform and material lists.
 * Update does nothing while mats is still null. OnDestroy puts back the recorded _objpos_y values.
 */
using System.Collections.Generic;
using UnityEngine;

public class FastRealtimeShadow : MonoBehaviour
{
	private Material[] mats;

	private int yParamID;

	private Transform[] transArr;

	/// <summary>
	/// Last minimum Y written to the materials; Update compares against it so frames with no change
	/// make no SetFloat calls.
	/// </summary>
	private float lasty = -9999f;

	/// <summary>
	/// First-seen _objpos_y per material, kept across refreshes so OnDestroy restores the starting
	/// value rather than one Update already wrote.
	/// </summary>
	private Dictionary<Material, float> mtsY = new Dictionary<Material, float>();

	private void Start()
	{
		refreshRenderers();
	}

	public void refreshRenderers()
	{
		SkinnedMeshRenderer[] skinnedRenderers = gameObject.GetComponentsInChildren<SkinnedMeshRenderer>();
		MeshRenderer[] meshRenderers = gameObject.GetComponentsInChildren<MeshRenderer>();
		transArr = new Transform[skinnedRenderers.Length + meshRenderers.Length];
		int transIndex = 0;
		foreach (SkinnedMeshRenderer skinnedMeshRenderer in skinnedRenderers)
		{
			transArr[transIndex++] = skinnedMeshRenderer.gameObject.transform;
		}
		foreach (MeshRenderer meshRenderer in meshRenderers)
		{
			transArr[transIndex++] = meshRenderer.gameObject.transform;
		}
		int skinnedMatCount = 0;
		int meshMatCount = 0;
		if (skinnedRenderers.Length > 0 || meshRenderers.Length > 0)
		{
			for (int i = 0; i < skinnedRenderers.Length; i++)
			{
				skinnedMatCount += skinnedRenderers[i].materials.Length;
			}
			for (int i = 0; i < meshRenderers.Length; i++)
			{
				meshMatCount += meshRenderers[i].materials.Length;
			}
			mats = new Material[skinnedMatCount + meshMatCount];
			int matIndex = 0;
			for (int i = 0; i < skinnedRenderers.Length; i++)
			{
				for (int j = 0; j < skinnedRenderers[i].materials.Length; j++)
				{
					mats[matIndex++] = skinnedRenderers[i].GetComponent<Renderer>().materials[j];
				}
			}
			for (int i = 0; i < meshRenderers.Length; i++)
			{
				for (int j = 0; j < meshRenderers[i].materials.Length; j++)
				{
					mats[matIndex++] = meshRenderers[i].GetComponent<Renderer>().materials[j];
				}
			}
		}
		if (mats != null)
		{
			yParamID = Shader.PropertyToID("_objpos_y");
			for (int i = 0; i < mats.Length; i++)
			{
				if (mats[i] == null)
				{
					Debug.LogError("！！！！！！！！！！！！！！！！！！！！！！！！！！！！！！材质为空：" + name);
					continue;
				}
				mats[i].SetInt("_enable_shadow", 1);
				mats[i].SetColor("_shadow_color", new Color(0f, 0f, 0f, 0.4f));
				if (!mtsY.ContainsKey(mats[i]))
				{
					if (mats[i].HasProperty(yParamID))
					{
						mtsY.Add(mats[i], mats[i].GetFloat(yParamID));
					}
					else
					{
						Debug.LogError("！！！！！！！！！！！！！！！！！！！！！！！！！！！！！！没有_objpos_y属性：" + name);
					}
				}
			}
		}
		// Resets the cache so the next Update rewrites _objpos_y, unless the minimum it finds is
		// itself 9999.
		lasty = 9999f;
	}

	private void Update()
	{
		if (mats != null)
		{
			// Example: renderer transforms at y 1.2, 0.5 and 3 give minY 0.5, which is written to
			// every non-null material.
			float minY = 9999f;
			int count = transArr.Length;
			float y = 0f;
			for (int i = 0; i < count; i++)
			{
				y = transArr[i].position.y;
				if (y < minY)
				{
					minY = y;
				}
			}
			if (lasty != minY)
			{
				for (int j = 0; j < mats.Length; j++)
				{
					if (mats[j] != null)
					{
						mats[j].SetFloat(yParamID, minY);
					}
				}
				lasty = minY;
			}
		}
	}

	private void OnDestroy()
	{
		if (mats != null)
		{
			for (int i = 0; i < mats.Length; i++)
			{
				if (mats[i] != null && mtsY.ContainsKey(mats[i]))
				{
					mats[i].SetFloat(yParamID, mtsY[mats[i]]);
				}
			}
		}
	}
}
