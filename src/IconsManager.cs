/*
 * Keeps an icons.json index of PNG files in each simulation folder's icons subfolder and loads
 * those files as sprites. InitializeIcons creates the folder and, when no index exists, writes one
 * holding the default sprite saved as PNG. LoadIcons reads the index and reconciles it with the
 * folder, adding unlisted PNGs and dropping entries whose files are gone. Sprites are cached by
 * folder and file name, and AddCustomIcon, RemoveIcon and ForgetIcon evict cache entries so that
 * replaced files are read again. currentIcons holds the last loaded index, and lookups by name use
 * it before the disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

[Serializable]
public class IconEntry
{
	public Sprite sprite;
}

/// <summary>
/// One index entry; isDefault marks the icon written from the built-in sprite.
/// </summary>
[Serializable]
public class IconData
{
	public string name;
	public string fileName;
	public bool isDefault;
}

/// <summary>
/// Wraps the list in an object, since JsonUtility needs an object at the top level.
/// </summary>
[Serializable]
public class IconsData
{
	public List<IconData> icons;
}

public class IconsManager : MonoBehaviour
{
	[SerializeField]
	private List<IconData> loadedIcons = new List<IconData>();

	[SerializeField]
	private Sprite defaultIconSprite;

	/// <summary>
	/// Keys are the simulation folder, a slash, then the file name.
	/// </summary>
	private Dictionary<string, Sprite> iconCache = new Dictionary<string, Sprite>();
	private IconsData currentIcons;
	private string currentFolder;

	public static IconsManager Instance { get; private set; }

	public IconsData CurrentIcons => currentIcons;
	public Sprite DefaultIcon => defaultIconSprite;

	void Awake()
	{
		if (Instance != null && Instance != this)
		{
			Destroy(gameObject);
			return;
		}

		Instance = this;
		DontDestroyOnLoad(gameObject);
	}

	public void LoadForSimulation(string simulationFolder)
	{
		currentFolder = simulationFolder;
		currentIcons = LoadIcons(simulationFolder);
		// A null list in the index becomes an empty list.
		loadedIcons = currentIcons.icons ?? new List<IconData>();
	}

	public void InitializeIcons(string simulationFolder)
	{
		string iconsFolder = Path.Combine(simulationFolder, "icons");

		if (!Directory.Exists(iconsFolder))
		{
			Directory.CreateDirectory(iconsFolder);
		}

		string iconsJsonPath = Path.Combine(simulationFolder, "icons.json");

		// An existing index is never overwritten, so the default icon is added only on the first
		// initialisation.
		if (!File.Exists(iconsJsonPath))
		{
			SaveDefaultIcon(iconsFolder, iconsJsonPath);
		}

		LoadForSimulation(simulationFolder);
	}

	private void SaveDefaultIcon(string iconsFolder, string iconsJsonPath)
	{
		IconsData data = new IconsData
		{
			icons = new List<IconData>()
		};

		if (defaultIconSprite != null)
		{
			string pngFileName = defaultIconSprite.name + ".png";
			string pngPath = Path.Combine(iconsFolder, pngFileName);

			// An existing PNG with that name is kept rather than re-encoded.
			if (!File.Exists(pngPath))
			{
				Texture2D tex = SpriteToTexture(defaultIconSprite);
				File.WriteAllBytes(pngPath, tex.EncodeToPNG());
				// The temporary texture is destroyed once its PNG bytes are written.
				Destroy(tex);
			}

			data.icons.Add(new IconData
			{
				name = defaultIconSprite.name,
				fileName = pngFileName,
				isDefault = true
			});
		}

		string json = JsonUtility.ToJson(data, true);
		File.WriteAllText(iconsJsonPath, json);
	}

	public IconsData LoadIcons(string simulationFolder)
	{
		string iconsJsonPath = Path.Combine(simulationFolder, "icons.json");

		if (!File.Exists(iconsJsonPath))
		{
			return new IconsData { icons = new List<IconData>() };
		}

		string json = File.ReadAllText(iconsJsonPath);
		IconsData data = JsonUtility.FromJson<IconsData>(json);

		SyncCustomIcons(simulationFolder, data);

		return data;
	}

	private void SyncCustomIcons(string simulationFolder, IconsData data)
	{
		string iconsFolder = Path.Combine(simulationFolder, "icons");

		if (!Directory.Exists(iconsFolder)) return;

		// Holds the file names already listed, so each PNG in the folder is added once.
		HashSet<string> existingFileNames = new HashSet<string>(data.icons.Select(i => i.fileName));
		bool changed = false;

		foreach (string pngFile in Directory.GetFiles(iconsFolder, "*.png"))
		{
			string fileName = Path.GetFileName(pngFile);
			if (!existingFileNames.Contains(fileName))
			{
				data.icons.Add(new IconData
				{
					name = Path.GetFileNameWithoutExtension(fileName),
					fileName = fileName,
					isDefault = false
				});
				changed = true;
			}
		}

		int countBefore = data.icons.Count;
		// For example, an index listing a.png and b.png over a folder holding b.png and c.png ends
		// as b.png and c.png.
		data.icons = data.icons.Where(i => File.Exists(Path.Combine(iconsFolder, i.fileName))).ToList();
		if (data.icons.Count != countBefore)
		{
			changed = true;
		}

		// The index is rewritten only when an entry was added or dropped.
		if (changed)
		{
			string json = JsonUtility.ToJson(data, true);
			File.WriteAllText(Path.Combine(simulationFolder, "icons.json"), json);
		}
	}

	public Sprite GetIconSprite(string simulationFolder, string fileName)
	{
		string cacheKey = simulationFolder + "/" + fileName;

		if (iconCache.TryGetValue(cacheKey, out Sprite cached))
		{
			return cached;
		}

		string iconPath = Path.Combine(simulationFolder, "icons", fileName);

		if (!File.Exists(iconPath))
		{
			return null;
		}

		byte[] fileData = File.ReadAllBytes(iconPath);
		// The 2x2 size is a placeholder; LoadImage resizes the texture to the image.
		Texture2D texture = new Texture2D(2, 2);
		texture.LoadImage(fileData);
		texture.filterMode = FilterMode.Bilinear;

		// Uses the whole texture, with the pivot at its centre.
		Sprite sprite = Sprite.Create(
			texture,
			new Rect(0, 0, texture.width, texture.height),
			new Vector2(0.5f, 0.5f)
		);

		// The sprite is reused for this key until RemoveIcon or ForgetIcon evicts it.
		iconCache[cacheKey] = sprite;
		return sprite;
	}

	public Sprite GetIconSpriteByName(string simulationFolder, string iconName)
	{
		// Uses the loaded index when there is one, else reads the disk; the first entry with a
		// matching name wins.
		IconsData icons = currentIcons ?? LoadIcons(simulationFolder);

		foreach (var icon in icons.icons)
		{
			if (icon.name == iconName)
			{
				return GetIconSprite(simulationFolder, icon.fileName);
			}
		}

		return null;
	}

	public void AddCustomIcon(string simulationFolder, string pngFilePath)
	{
		string iconsFolder = Path.Combine(simulationFolder, "icons");

		if (!Directory.Exists(iconsFolder))
		{
			Directory.CreateDirectory(iconsFolder);
		}

		string fileName = Path.GetFileName(pngFilePath);
		string destPath = Path.Combine(iconsFolder, fileName);

		// A file with the same name is replaced, and its index entry is kept. A file picked from the
		// icons folder itself is left as it is.
		bool sameFile = LoadSimulationData.SamePath(pngFilePath, destPath);
		if (File.Exists(destPath) && !sameFile)
		{
			File.Delete(destPath);
		}

		if (!sameFile) File.Copy(pngFilePath, destPath);
		ForgetIcon(simulationFolder, fileName);

		// LoadIcons syncs the folder, so a copied PNG is normally listed and saved by now; the
		// check below adds it if the sync did not.
		IconsData data = LoadIcons(simulationFolder);

		bool exists = data.icons.Any(i => i.fileName == fileName);
		if (!exists)
		{
			data.icons.Add(new IconData
			{
				name = Path.GetFileNameWithoutExtension(fileName),
				fileName = fileName,
				isDefault = false
			});

			string json = JsonUtility.ToJson(data, true);
			File.WriteAllText(Path.Combine(simulationFolder, "icons.json"), json);
		}

		// Reloading refreshes currentIcons and loadedIcons to include the new file.
		LoadForSimulation(simulationFolder);
	}

	public void RemoveIcon(string simulationFolder, string fileName)
	{
		string iconPath = Path.Combine(simulationFolder, "icons", fileName);

		if (File.Exists(iconPath))
		{
			File.Delete(iconPath);
		}

		// The removed icon's sprite and texture are destroyed with its cache entry.
		if (iconCache.TryGetValue(simulationFolder + "/" + fileName, out Sprite removed) && removed != null)
		{
			Destroy(removed.texture);
			Destroy(removed);
		}
		iconCache.Remove(simulationFolder + "/" + fileName);

		// The file is already deleted, so the sync inside LoadIcons drops its entry; RemoveAll and
		// the write below keep the index in step either way.
		IconsData data = LoadIcons(simulationFolder);
		data.icons.RemoveAll(i => i.fileName == fileName);

		string json = JsonUtility.ToJson(data, true);
		File.WriteAllText(Path.Combine(simulationFolder, "icons.json"), json);

		LoadForSimulation(simulationFolder);
	}

	/// <summary>
	/// Drops the cached sprite of an icon file that was replaced, so the next lookup reads the new
	/// file.
	/// </summary>
	public void ForgetIcon(string simulationFolder, string fileName)
	{
		iconCache.Remove(simulationFolder + "/" + fileName);
	}

	public List<Sprite> GetAllIconSprites(string simulationFolder)
	{
		IconsData data = currentIcons ?? LoadIcons(simulationFolder);

		List<Sprite> sprites = new List<Sprite>();
		foreach (var icon in data.icons)
		{
			Sprite sprite = GetIconSprite(simulationFolder, icon.fileName);
			// Files that are missing or unreadable are skipped, so the list can be shorter than
			// the index.
			if (sprite != null)
			{
				sprites.Add(sprite);
			}
		}

		return sprites;
	}

	private Texture2D SpriteToTexture(Sprite sprite)
	{
		// The sprite's area inside its texture, in pixels.
		Rect rect = sprite.textureRect;
		// The whole texture is drawn at its own size and only the sprite's rect is read back, so a
		// sprite packed in an atlas gives its own pixels.
		RenderTexture rt = RenderTexture.GetTemporary(
			sprite.texture.width,
			sprite.texture.height
		);

		Graphics.Blit(sprite.texture, rt);
		RenderTexture previous = RenderTexture.active;
		RenderTexture.active = rt;

		// An RGBA32 texture with no mipmaps, sized to the sprite's rect.
		Texture2D result = new Texture2D((int)rect.width, (int)rect.height, TextureFormat.RGBA32, false);
		// Reads the rect from the active render texture into the new texture at its origin.
		result.ReadPixels(rect, 0, 0);
		result.Apply();

		// The previously active render texture is restored before the temporary one is released.
		RenderTexture.active = previous;
		RenderTexture.ReleaseTemporary(rt);

		return result;
	}

	void OnDestroy()
	{
		// Destroys each cached sprite and its texture when the manager goes away.
		foreach (Sprite sprite in iconCache.Values)
		{
			if (sprite != null)
			{
				Destroy(sprite.texture);
				Destroy(sprite);
			}
		}
		iconCache.Clear();
	}
}
