// Stand-in for the host game's loading of a mod: the block config (Config/blocks.xml) and the
// placeholder models (Config/models.xml) that the world builds block entities from. It is not the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using UnityEngine;

/// <summary>
/// Models are trees of named parts: &lt;part name="" pos="x,y,z" layer="" active="false"
/// collider="true" animator="true" audio="true"/&gt;, nested as in the model.
/// </summary>
public class ModelLibrary
{
    readonly Dictionary<string, XElement> models = new Dictionary<string, XElement>();

    public ModelLibrary(string file)
    {
        foreach (XElement model in XDocument.Load(file).Root.Elements("model"))
            models[(string)model.Attribute("name")] = model;
    }

    public GameObject Build(string modelName)
    {
        return BuildPart(models[modelName], null);
    }

    static GameObject BuildPart(XElement part, Transform parent)
    {
        var go = new GameObject((string)part.Attribute("name"));
        go.transform.SetParent(parent);
        if (part.Attribute("pos") != null) go.transform.localPosition = StringParsers.ParseVector3((string)part.Attribute("pos"));
        go.layer = (int?)part.Attribute("layer") ?? (parent == null ? 0 : parent.gameObject.layer);
        go.SetActive((bool?)part.Attribute("active") ?? true);
        if ((bool?)part.Attribute("collider") == true) go.AddComponent<Collider>();
        if ((bool?)part.Attribute("animator") == true) go.AddComponent<Animator>();
        if ((bool?)part.Attribute("audio") == true) go.AddComponent<AudioSource>();
        foreach (XElement child in part.Elements("part")) BuildPart(child, go.transform);
        return go;
    }
}

public static class GameLoader
{
    /// <summary>
    /// Starts a new game with the mod: resets the engine, reads each &lt;block name=""&gt; of
    /// blocks.xml with its &lt;property name="" value=""/&gt; lines, creates its Class from the mod
    /// by name, and puts it in Block.list and ItemClass.list at its type id, air at 0.
    /// </summary>
    public static World Load(string configDir, Assembly mod)
    {
        EngineLoop.Reset();
        var blocks = new List<Block> { NewBlock(new Block(), "air", 0) };
        foreach (XElement element in XDocument.Load(Path.Combine(configDir, "blocks.xml")).Root.Elements("block"))
        {
            var properties = element.Elements("property").ToDictionary(p => (string)p.Attribute("name"), p => (string)p.Attribute("value"));
            Type type = FindType(mod, properties["Class"]);
            Block block = (Block)Activator.CreateInstance(type);
            block.Properties.Values = properties;
            blocks.Add(NewBlock(block, (string)element.Attribute("name"), blocks.Count));
        }
        Block.list = blocks.ToArray();
        ItemClass.list = blocks.Select(b => new ItemClass { Name = b.blockName }).ToArray();
        RegisterItem(new ItemClass { Name = Inventory.BareHandItemName });
        GameManager.Instance = new GameManager();
        GameManager.Instance.World = new World(new ModelLibrary(Path.Combine(configDir, "models.xml")));
        return GameManager.Instance.World;
    }

    static Block NewBlock(Block block, string name, int id)
    {
        block.blockName = name;
        block.blockID = id;
        block.Init();
        return block;
    }

    public static Type FindType(Assembly mod, string name)
    {
        Type type = mod.GetType(name) ?? typeof(Block).Assembly.GetType(name);
        if (type == null) throw new ArgumentException("No class " + name + " in the mod");
        return type;
    }

    /// <summary>Adds an item class at the next free id and returns the id.</summary>
    public static int RegisterItem(ItemClass item)
    {
        ItemClass.list = ItemClass.list.Concat(new[] { item }).ToArray();
        return ItemClass.list.Length - 1;
    }
}
