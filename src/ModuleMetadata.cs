/*
 * Plain serializable records that describe one module. LocalModule pairs one of them with a bundle
 * path, and ModuleMetadataList wraps several of them in an items field.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class ModuleMetadata
{
    public string moduleName;
    public string subject;
    public int year;
    public string version;
    public string key;
    public string fileName;
    public long fileSize;
    public string modulePath;
    public string thumbnail;
    public string[] topics;
    public int popularity;
    public int likes;
    public bool active;
    public bool is3D;
    public bool isPC;
    public string createdAt;
}

[Serializable]
public class ModuleMetadataList
{
    public List<ModuleMetadata> items;
}
