/*
 * Keeps textures by string key for the drawing code. It loads them from files or accepts ready
 * ones, and disposes of them when they are removed.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Misile
{
    class ImageManager
    {
        private Dictionary<String, Texture2D> data;
        private GraphicsDevice device;

        public Texture2D this[string key]
        {
            get { return data[key]; }
            // Setting a key replaces the entry without disposing the texture it held.
            set { data[key] = value; }
        }

        public ImageManager(GraphicsDevice dev)
        {
            device = dev;
            data = new Dictionary<string, Texture2D>();
        }

        public void Load(string path, string key)
        {
            // Add throws on a duplicate key.
            data.Add(key, Texture2D.FromFile(device, path));
        }

        public void Load(Texture2D texture, string key)
        {
            data.Add(key, texture);
        }

        public void Delete(string key)
        {
            // Throws KeyNotFoundException if the key is absent.
            data[key].Dispose();
            data.Remove(key);
        }

        public void DeleteAll()
        {
            foreach (Texture2D t in data.Values)
                t.Dispose();
            data.Clear();
        }
    }
}
