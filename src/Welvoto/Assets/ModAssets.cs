/*
 * Loads resources embedded in an assembly, named as the assembly name, a dot, then a suffix.
 * OpenBundle picks a Windows or Linux asset bundle for the running platform; Icon turns a PNG into
 * a centered sprite. Both copy the resource stream into memory first and throw when the resource
 * is missing or cannot be decoded.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Jotunn.Utils;

namespace Welvoto.Assets
{
    internal static class ModAssets
    {
        internal static AssetBundle OpenBundle(Assembly assembly, string prefix)
        {
            string platform;
            // Only Windows and Linux players and servers are handled; any other platform throws.
            // For prefix "arms" on Windows the suffix is Bundles.arms-windows.
            switch (Application.platform)
            {
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WindowsServer:
                    platform = "windows";
                    break;
                case RuntimePlatform.LinuxPlayer:
                case RuntimePlatform.LinuxServer:
                    platform = "linux";
                    break;
                default:
                    throw new PlatformNotSupportedException(Application.platform.ToString());
            }
            using (Stream stream = Resource(assembly, "Bundles." + prefix + "-" + platform))
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                // A null result from LoadFromMemory becomes an InvalidDataException naming the
                // prefix.
                return AssetBundle.LoadFromMemory(memory.ToArray()) ??
                    throw new InvalidDataException(prefix + " bundle");
            }
        }

        internal static Sprite Icon(Assembly assembly, string id)
        {
            using (Stream stream = Resource(assembly, "Icons." + id + ".png"))
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                // The 2 by 2 texture is only a placeholder; a successful LoadImage resizes it to
                // the PNG's size. Clamp keeps edge pixels from wrapping.
                Texture2D texture = new Texture2D(2, 2);
                if (!AssetUtils.LoadImage(texture, memory.ToArray()))
                    throw new InvalidDataException(id);
                texture.wrapMode = TextureWrapMode.Clamp;
                return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f));
            }
        }

        private static Stream Resource(Assembly assembly, string suffix)
        {
            string name = assembly.GetName().Name + "." + suffix;
            return assembly.GetManifestResourceStream(name) ??
                throw new FileNotFoundException(name);
        }
    }
}
