// Stand-in for the LevelDB .NET binding: a thin binding to the C API of Debian's libleveldb
// (package libleveldb1d, file libleveldb.so.1d), with only the members KLeveldb uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace LevelDB
{
    static class Native
    {
        const string Lib = "libleveldb.so.1d";
        [DllImport(Lib)] public static extern IntPtr leveldb_options_create();
        [DllImport(Lib)] public static extern void leveldb_options_destroy(IntPtr o);
        [DllImport(Lib)] public static extern void leveldb_options_set_create_if_missing(IntPtr o, byte v);
        [DllImport(Lib)] public static extern IntPtr leveldb_readoptions_create();
        [DllImport(Lib)] public static extern void leveldb_readoptions_destroy(IntPtr o);
        [DllImport(Lib)] public static extern void leveldb_readoptions_set_fill_cache(IntPtr o, byte v);
        [DllImport(Lib)] public static extern IntPtr leveldb_writeoptions_create();
        [DllImport(Lib)] public static extern void leveldb_writeoptions_destroy(IntPtr o);
        [DllImport(Lib)] public static extern void leveldb_writeoptions_set_sync(IntPtr o, byte v);
        [DllImport(Lib)] public static extern IntPtr leveldb_open(IntPtr options, string name, out IntPtr err);
        [DllImport(Lib)] public static extern void leveldb_close(IntPtr db);
        [DllImport(Lib)] public static extern void leveldb_put(IntPtr db, IntPtr wo, byte[] key, UIntPtr klen, byte[] val, UIntPtr vlen, out IntPtr err);
        [DllImport(Lib)] public static extern void leveldb_delete(IntPtr db, IntPtr wo, byte[] key, UIntPtr klen, out IntPtr err);
        [DllImport(Lib)] public static extern IntPtr leveldb_get(IntPtr db, IntPtr ro, byte[] key, UIntPtr klen, out UIntPtr vlen, out IntPtr err);
        [DllImport(Lib)] public static extern IntPtr leveldb_create_iterator(IntPtr db, IntPtr ro);
        [DllImport(Lib)] public static extern void leveldb_iter_destroy(IntPtr it);
        [DllImport(Lib)] public static extern void leveldb_iter_seek_to_first(IntPtr it);
        [DllImport(Lib)] public static extern byte leveldb_iter_valid(IntPtr it);
        [DllImport(Lib)] public static extern void leveldb_iter_next(IntPtr it);
        [DllImport(Lib)] public static extern IntPtr leveldb_iter_key(IntPtr it, out UIntPtr len);
        [DllImport(Lib)] public static extern IntPtr leveldb_iter_value(IntPtr it, out UIntPtr len);
        [DllImport(Lib)] public static extern void leveldb_free(IntPtr p);

        public static void Check(IntPtr err)
        {
            if (err == IntPtr.Zero) return;
            string msg = Marshal.PtrToStringAnsi(err);
            leveldb_free(err);
            throw new Exception(msg);
        }

        public static string ToString(IntPtr p, UIntPtr len, Encoding enc)
        {
            byte[] bytes = new byte[(int)len.ToUInt32()];
            Marshal.Copy(p, bytes, 0, bytes.Length);
            return enc.GetString(bytes);
        }
    }

    public class Options
    {
        public bool CreateIfMissing { get; set; }
    }

    public class ReadOptions
    {
        public bool FillCache { get; set; } = true;
    }

    public class WriteOptions
    {
        public bool Sync { get; set; }
    }

    public class DB : IEnumerable<KeyValuePair<string, string>>, IDisposable
    {
        private IntPtr handle;
        private readonly Encoding encoding;

        public DB(Options options, string path, Encoding encoding)
        {
            this.encoding = encoding;
            IntPtr o = Native.leveldb_options_create();
            try
            {
                Native.leveldb_options_set_create_if_missing(o, (byte)(options.CreateIfMissing ? 1 : 0));
                handle = Native.leveldb_open(o, path, out IntPtr err);
                Native.Check(err);
            }
            finally
            {
                Native.leveldb_options_destroy(o);
            }
        }

        public string Get(string key, ReadOptions options)
        {
            byte[] k = encoding.GetBytes(key);
            IntPtr ro = Native.leveldb_readoptions_create();
            try
            {
                Native.leveldb_readoptions_set_fill_cache(ro, (byte)(options.FillCache ? 1 : 0));
                IntPtr v = Native.leveldb_get(handle, ro, k, (UIntPtr)k.Length, out UIntPtr len, out IntPtr err);
                Native.Check(err);
                if (v == IntPtr.Zero) return null;
                string s = Native.ToString(v, len, encoding);
                Native.leveldb_free(v);
                return s;
            }
            finally
            {
                Native.leveldb_readoptions_destroy(ro);
            }
        }

        public void Put(string key, string value, WriteOptions options)
        {
            byte[] k = encoding.GetBytes(key), v = encoding.GetBytes(value ?? "");
            IntPtr wo = Native.leveldb_writeoptions_create();
            try
            {
                Native.leveldb_writeoptions_set_sync(wo, (byte)(options.Sync ? 1 : 0));
                Native.leveldb_put(handle, wo, k, (UIntPtr)k.Length, v, (UIntPtr)v.Length, out IntPtr err);
                Native.Check(err);
            }
            finally
            {
                Native.leveldb_writeoptions_destroy(wo);
            }
        }

        public void Delete(string key)
        {
            byte[] k = encoding.GetBytes(key);
            IntPtr wo = Native.leveldb_writeoptions_create();
            try
            {
                Native.leveldb_delete(handle, wo, k, (UIntPtr)k.Length, out IntPtr err);
                Native.Check(err);
            }
            finally
            {
                Native.leveldb_writeoptions_destroy(wo);
            }
        }

        public void Close()
        {
            if (handle != IntPtr.Zero)
            {
                Native.leveldb_close(handle);
                handle = IntPtr.Zero;
            }
        }

        public void Dispose()
        {
            Close();
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            IntPtr ro = Native.leveldb_readoptions_create();
            IntPtr it = Native.leveldb_create_iterator(handle, ro);
            try
            {
                for (Native.leveldb_iter_seek_to_first(it); Native.leveldb_iter_valid(it) != 0; Native.leveldb_iter_next(it))
                {
                    IntPtr k = Native.leveldb_iter_key(it, out UIntPtr klen);
                    IntPtr v = Native.leveldb_iter_value(it, out UIntPtr vlen);
                    yield return new KeyValuePair<string, string>(Native.ToString(k, klen, encoding), Native.ToString(v, vlen, encoding));
                }
            }
            finally
            {
                Native.leveldb_iter_destroy(it);
                Native.leveldb_readoptions_destroy(ro);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
