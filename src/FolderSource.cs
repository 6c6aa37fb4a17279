/*
 * Holds a display name paired with a folder path.
 */
namespace MagicFinder{
public class FolderSource{public string Name,Path;public FolderSource(string name,string path){Name=name;Path=path;}}
}
