using System.IO;
using System;
using UnityEngine;

namespace Swrve
{
    public static class CrossPlatformFile
    {
        public static void Delete(string path)
        {
            File.Delete(path);
        }

        public static bool Exists(string path)
        {
            return File.Exists(path);
        }

        public static byte[] ReadAllBytes(string path)
        {
        #if UNITY_WEBPLAYER
            return System.Text.UTF8Encoding.ASCII.GetBytes(Swrve.Storage.LocalStorage.GetItem(path));
        #else
            byte[] data = null;
            using (var fileStream = new FileStream (path , FileMode.Open))
            {
                data = new byte[fileStream.Length];
           
                using (var br = new BinaryReader(fileStream)) 
                {
                    br.Read(data, 0, ((int)fileStream.Length));
                }
            }
            return data;
        #endif
        }


        public static string LoadText(string path)
        {
        #if UNITY_WEBPLAYER
            return Swrve.Storage.LocalStorage.GetItem(path);
        #else
            string data = null;
            using (var fileStream = new FileStream (path, FileMode.Open)) {
                using (var sr = new StreamReader (fileStream)) {
                    data = sr.ReadToEnd ();
                }
            }
            return data;
        #endif
        }

        public static void SaveBytes(string path, byte[] bytes)
        {
        #if UNITY_WEBPLAYER
            string dataString = System.Text.UTF8Encoding.ASCII.GetString(bytes);
            Swrve.Storage.LocalStorage.SetItem (path, dataString);
        #else
            using (var fileStream = File.Open (path, FileMode.Create)) {
                using (var bw = new BinaryWriter(fileStream)) {
                    try {
                        bw.Write (bytes);
                    } catch (Exception e) {
                        UnityEngine.Debug.LogError (e);
                    }
                }
            }
        #endif
        }

        public static void SaveText(string path, string data)
        {
        #if UNITY_WEBPLAYER
            Swrve.Storage.LocalStorage.SetItem (path, data);
        #else
            using (var fileStream = new FileStream (path, FileMode.Create)) {
                using (var sw = new StreamWriter (fileStream)) {
                    try {
                        sw.Write (data);
                    } catch (Exception e) {
                        UnityEngine.Debug.LogError (e);
                    }
                }
            }
        #endif
        }
    }
}
