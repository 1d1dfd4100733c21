using System;
using System.IO;

namespace Calleria.Tools.Common
{
    /// <summary>
    /// Deletes a folder and all it holds; a folder that is not there is no error.
    /// </summary>
    public class DelTree
    {
        public DelTree(String folder)
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
