/*
 * The journal of the running session: the private desktop, the technician address, the extracted
 * payload and the component's root process. EngineBridge writes it while a session runs and clears
 * it when the session has closed, so a restarted app can offer to resume. It is kept as JSON, and
 * a save writes beside the journal and then replaces it, so a reader never sees half a journal.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace Obvito.Portlink.Customer {
    sealed class SessionLease {
        public static readonly string FilePath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"OBVITO","PortlinkCustomer","session.json");
        public string Desktop {get;set;}
        public string Address {get;set;}
        public string Payload {get;set;}
        public int RootPid {get;set;}
        public long RootCreated {get;set;}
        public long Created {get;set;}
        // Load(null) reads the default journal; a missing journal gives null.
        public static SessionLease Load(string path) {
            path=path??FilePath;
            return File.Exists(path)?new JavaScriptSerializer().Deserialize<SessionLease>(File.ReadAllText(path)):null;
        }
        public void Save(string path) {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string partial=path+"."+Guid.NewGuid().ToString("N")+".tmp";
            File.WriteAllText(partial,new JavaScriptSerializer().Serialize(this));
            try { if(File.Exists(path)) File.Replace(partial,path,null); else File.Move(partial,path); }
            finally { if(File.Exists(partial)) File.Delete(partial); }
        }
        public void Clear(string path) { File.Delete(path); }
    }
}
