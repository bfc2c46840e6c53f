// Stand-in for UnityEngine.Material and Shader: named properties kept in a table; no GPU.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        /// <summary>
        /// Always gives a new shader, even for a name no shader has; Unity returns null then.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Material : Object
    {
        [Serializable]
        struct Property
        {
            public string name;
            public Color color;
            public Texture texture;
        }

        // A list (not a dictionary) so Instantiate copies it like any serialized field.
        List<Property> m_Properties = new List<Property>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            m_Properties = new List<Property>(source.m_Properties);
        }

        public Shader shader { get; set; }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

        Property Get(string name)
        {
            foreach (var p in m_Properties) if (p.name == name) return p;
            return new Property { name = name, color = Color.white };
        }

        void Set(Property p)
        {
            int i = m_Properties.FindIndex(x => x.name == p.name);
            if (i < 0) m_Properties.Add(p); else m_Properties[i] = p;
        }

        public Color GetColor(string name) { return Get(name).color; }
        public void SetColor(string name, Color value) { var p = Get(name); p.color = value; Set(p); }
        public Texture GetTexture(string name) { return Get(name).texture; }
        public void SetTexture(string name, Texture value) { var p = Get(name); p.texture = value; Set(p); }
    }
}
