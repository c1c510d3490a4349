/*
 * Checks ImageManager on the game's thread, because creating and disposing textures needs the
 * GraphicsDevice. A 3 by 2 PNG is written to the temp folder and loaded by path, and another
 * texture is loaded and then replaced through the indexer. Delete disposes the texture and drops
 * its key, and DeleteAll does the same for the rest.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace Misile.Tests
{
    [Collection("Game")]
    public class ImageManagerTests
    {
        readonly GameFixture fx;

        public ImageManagerTests(GameFixture fx)
        {
            this.fx = fx;
        }

        [Fact]
        public void TexturesAreKeptByKeyReplacedAndDeleted()
        {
            fx.Do(() =>
            {
                GraphicsDevice device = fx.Game.GraphicsDevice;
                string path = Path.Combine(Path.GetTempPath(), "misile-image.png");
                using (Texture2D png = new Texture2D(device, 3, 2))
                using (FileStream file = File.Create(path))
                    png.SaveAsPng(file, 3, 2);

                ImageManager im = new ImageManager(device);
                im.Load(path, "file");
                Assert.Equal(3, im["file"].Width);
                im.Load(new Texture2D(device, 1, 1), "tex");
                Texture2D other = new Texture2D(device, 1, 1);
                // The indexer setter puts the new texture under an existing key, and DeleteAll
                // later disposes that new one.
                im["tex"] = other;
                Assert.Same(other, im["tex"]);

                Texture2D fromFile = im["file"];
                im.Delete("file");
                Assert.True(fromFile.IsDisposed);
                // Once deleted, a key gives KeyNotFoundException instead of a disposed texture.
                Assert.Throws<KeyNotFoundException>(() => im["file"]);
                im.DeleteAll();
                Assert.True(other.IsDisposed);
                Assert.Throws<KeyNotFoundException>(() => im["tex"]);
            });
        }
    }
}
