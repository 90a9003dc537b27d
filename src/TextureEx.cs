/*
 * Loads name + ".dds" through VRender and caches the texture under the bare name, replacing any
 * earlier entry.
 */
using VShared;

namespace V
{
    public static class TextureEx
    {
        public static Texture2D CreateFromFile(string name)
        {
            Texture2D result = VRender.singleton.CreateTextureDDS(name + ".dds");

            Texture2D.textures[name] = result;
            
            return result;
        }
    }
}
