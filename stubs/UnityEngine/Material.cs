// Stand-in for the engine's Material, Shader and Renderer (MeshRenderer, SkinnedMeshRenderer).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static Dictionary<string, int> ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            int id;
            if (!ids.TryGetValue(name, out id))
            {
                id = ids.Count + 1;
                ids[name] = id;
            }
            return id;
        }
    }

    // Holds numbers, colours and textures by property id; a property exists once it is set.
    public class Material : Object
    {
        private Dictionary<int, object> values = new Dictionary<int, object>();
        private Dictionary<int, Vector2> scales = new Dictionary<int, Vector2>();

        /// <summary>
        /// The shader is ignored and no property exists until it is set; in the engine the shader
        /// decides which properties a material has.
        /// </summary>
        public Material(Shader shader)
        {
        }

        public Material(Material source)
        {
            name = source.name;
            values = new Dictionary<int, object>(source.values);
            scales = new Dictionary<int, Vector2>(source.scales);
        }

        public bool HasProperty(int nameID)
        {
            return values.ContainsKey(nameID) || scales.ContainsKey(nameID);
        }

        public void SetFloat(int nameID, float value)
        {
            values[nameID] = value;
        }

        public void SetFloat(string name, float value)
        {
            SetFloat(Shader.PropertyToID(name), value);
        }

        public float GetFloat(int nameID)
        {
            object value;
            return values.TryGetValue(nameID, out value) && value is float ? (float)value : 0f;
        }

        public float GetFloat(string name)
        {
            return GetFloat(Shader.PropertyToID(name));
        }

        public void SetInt(string name, int value)
        {
            SetFloat(name, value);
        }

        public int GetInt(string name)
        {
            return (int)GetFloat(name);
        }

        public void SetColor(string name, Color value)
        {
            values[Shader.PropertyToID(name)] = value;
        }

        public Color GetColor(string name)
        {
            object value;
            return values.TryGetValue(Shader.PropertyToID(name), out value) && value is Color ? (Color)value : default(Color);
        }

        public void SetTexture(string name, Texture value)
        {
            values[Shader.PropertyToID(name)] = value;
        }

        public Texture GetTexture(string name)
        {
            object value;
            values.TryGetValue(Shader.PropertyToID(name), out value);
            return value as Texture;
        }

        public void SetTextureScale(string name, Vector2 value)
        {
            scales[Shader.PropertyToID(name)] = value;
        }

        public Vector2 GetTextureScale(string name)
        {
            Vector2 value;
            return scales.TryGetValue(Shader.PropertyToID(name), out value) ? value : new Vector2(1f, 1f);
        }
    }

    // Materials given to a renderer become its own instances.
    public class Renderer : Component
    {
        private Material[] instances = new Material[0];

        public Material material
        {
            get { return instances.Length > 0 ? instances[0] : null; }
            set { materials = new Material[] { value }; }
        }

        public Material[] materials
        {
            // The stored array itself is returned, so setting an element changes the renderer; the
            // engine returns a new array on each read.
            get { return instances; }
            set { instances = Array.ConvertAll(value, m => ReferenceEquals(m, null) ? null : new Material(m)); }
        }

        // A copy's renderer gets instances of its own.
        internal override Object Clone()
        {
            Renderer copy = (Renderer)base.Clone();
            copy.materials = instances;
            return copy;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }
}
