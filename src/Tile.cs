/*
 * Pairs a tile's identity with its image, and writes that image to a file as JPEG or loads it back
 * from a file path. ImageOk starts true, and a caller can clear it to stop the tile from being
 * saved.
 */
using System;
using System.Drawing;
using System.IO;
using System.Drawing.Imaging;

namespace LANNOLOR.UI.GoogleMap.TiledTerrace
{
    public class Tile
    {
        public Tile(TileInfo tileInfo, Image image)
        {
            TileInfo = tileInfo;
            Image = image;
            ImageOk = true;
        }

        public TileInfo TileInfo { get; private set; }

        public Image Image { get; private set; }
        public bool ImageOk
        {
            get;
            set;
        }

        public override string ToString()
        {
            return TileInfo.ToString();
        }

        public void SaveTile(string filepath)
        {
            // A tile whose ImageOk was set to false is refused here; TiledTerrace only calls this
            // method when ImageOk is true.
            if(!ImageOk)
            {
                throw new Exception("Tile image is dirty");
            }

            // make sure target folder exist
            FileInfo fi = new FileInfo(filepath);
            DirectoryInfo di = fi.Directory;
            // Creating the folder first lets the save succeed for the first tile written into a
            // new zoom folder.
            if(!di.Exists)
            {
                di.Create();
            }
            // save tile as image
            Image.Save(filepath, ImageFormat.Jpeg);
        }
        /// <summary>
        /// A missing or unreadable file surfaces as an exception from Image.FromFile, not as a null
        /// result.
        /// </summary>
        public static Tile ReadTile(string filePath, TileInfo tileInfo)
        {
            // read image from a file
            Image img = Image.FromFile(filePath);
            return new Tile(tileInfo, img);
        }
    }
}
