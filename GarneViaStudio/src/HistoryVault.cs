/*
 * Saves and restores a project's finished journal entries in a DPAPI-protected file under the
 * user's local application data. Scope hashes the upper-cased project root. That hash names the
 * file and is also the DPAPI entropy, so one root always maps to one file, and that file does not
 * decrypt under another root's entropy. Save writes a count, then each entry's title and change
 * count, then each change's root-relative path and its own bytes. Load reads the same layout back.
 * It expects each change as two length-prefixed blocks, bounds every count and block, and rejects
 * paths outside the root and any trailing bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

static class HistoryVault
{
    static byte[] Scope(string root)
    {
        // The root is upper-cased, so roots that differ only in letter case share one history
        // file.
        using(var hash=SHA256.Create())return hash.ComputeHash(Encoding.UTF8.GetBytes(new Project(root).Root.ToUpperInvariant()));
    }
    static string Location(string root)
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"GarneVia Code","History",BitConverter.ToString(Scope(root))+".dat");
    static string Relative(string root,string file)
    {
        string scope=new Project(root).Root,full=Path.GetFullPath(file);
        if(!full.StartsWith(scope,StringComparison.OrdinalIgnoreCase))throw new IOException("프로젝트 밖의 파일은 보관할 수 없습니다.");
        return full.Substring(scope.Length);
    }
    public static void Delete(string root) => File.Delete(Location(root));

    // Only finished work from this project is saved.
    public static int Save(string root,Journal journal)
    {
        string prefix=new Project(root).Root;
        // An entry is kept only if every one of its changes lies under the root; an entry that
        // mixes in outside files is dropped whole.
        var entries=journal.Done.Where(e=>e.Changes.All(c=>c.FileName.StartsWith(prefix,StringComparison.OrdinalIgnoreCase))).ToArray();
        if(entries.Length==0)throw new IOException("현재 프로젝트에 저장할 작업이 없습니다.");

        // Writing to a unique temporary file and then replacing the target means a failed write
        // leaves the previous history untouched. The finally block removes any leftover temporary
        // file.
        string target=Location(root),temporary=target+"."+Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        using(var payload=new MemoryStream())
        using(var w=new BinaryWriter(payload,Encoding.UTF8))
        {
            w.Write(entries.Length);
            foreach(var entry in entries)
            {
                w.Write(entry.Title);
                w.Write(entry.Changes.Length);
                foreach(var c in entry.Changes)
                {
                    w.Write(Relative(root,c.FileName));
                    c.WriteBytes(w);
                }
            }
            w.Flush();
            // DPAPI binds the safety record to this Windows account, not to the git repository.
            try
            {
                File.WriteAllBytes(temporary,ProtectedData.Protect(payload.ToArray(),Scope(root),DataProtectionScope.CurrentUser));
                if(File.Exists(target))File.Replace(temporary,target,null);else File.Move(temporary,target);
            }
            finally{if(File.Exists(temporary))File.Delete(temporary);}
        }
        return entries.Length;
    }

    static byte[] Block(BinaryReader reader)
    {
        int n=reader.ReadInt32();
        // A negative or over-512 KiB length is rejected as corrupt before any buffer is read.
        if(n<0||n>SourceEdit.Limit)throw new InvalidDataException();
        byte[] data=reader.ReadBytes(n);
        if(data.Length!=n)throw new EndOfStreamException();
        return data;
    }
    public static List<Journal.Entry> Load(string root)
    {
        string location=Location(root);
        if(!File.Exists(location))throw new IOException("이 프로젝트에 보관한 이력이 없습니다.");
        if(new FileInfo(location).Length>64*1024*1024L)throw new InvalidDataException();
        var result=new List<Journal.Entry>();
        using(var payload=new MemoryStream(ProtectedData.Unprotect(File.ReadAllBytes(location),Scope(root),DataProtectionScope.CurrentUser)))
        using(var r=new BinaryReader(payload,Encoding.UTF8))
        {
            int count=r.ReadInt32();
            // A valid file holds 1 to 20 entries, each with 1 to 50 changed files.
            if(count<1||count>20)throw new InvalidDataException();
            for(int i=0;i<count;i++)
            {
                string title=r.ReadString();
                int files=r.ReadInt32();
                if(files<1||files>50)throw new InvalidDataException();
                var changed=new List<SourceEdit.Change>();
                for(int j=0;j<files;j++)
                {
                    // GetFullPath resolves ".." segments, so the check on the next line sees the
                    // real target path.
                    string fileName=Path.GetFullPath(Path.Combine(root,r.ReadString()));
                    Relative(root,fileName); // Reject any path that escapes this project.
                    changed.Add(new SourceEdit.Change(fileName,Block(r),Block(r)));
                }
                result.Add(new Journal.Entry(title,changed,true));
            }
            // Leftover bytes mean the layout did not match, so the whole load fails.
            if(payload.Position!=payload.Length)throw new InvalidDataException();
        }
        return result;
    }
}
