/*
 * Serves map tiles for a rectangle. A factory decides which tiles cover the rectangle, and each
 * tile is then looked up in a shared in-memory dictionary, then in files under a repository root,
 * and only as a last step created by the factory. A created tile is added to memory and, when its
 * image is usable, written to the repository so that later lookups find it on disk. A task-based
 * variant fills a caller's list in the background and raises OnTerraceTileReady as tiles arrive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Threading;

namespace LANNOLOR.UI.GoogleMap.TiledTerrace
{
    public class TiledTerrace
    {
        /// <summary>
        /// complete is true when no more tiles remain to be delivered for the current background
        /// request.
        /// </summary>
        public delegate void OnTerraceTileReadyHandler(bool complete);

        public event OnTerraceTileReadyHandler OnTerraceTileReady;

        private string _repositoryRoot;
        private TileFactoryBase _tileFactory;

        /// <summary>
        /// Keyed by TileInfo.ToString(), for example road,3,5,2; it holds every tile read from disk
        /// or created until ClearTilesInMemory is called.
        /// </summary>
        private ConcurrentDictionary<string, Tile> _tilesInMemory;

        public TiledTerrace(string repositoryRoot, TileFactoryBase tileFactoryBase)
        {
            _repositoryRoot = repositoryRoot;
            _tileFactory = tileFactoryBase;
            // The factory receives this instance before _tilesInMemory is created, so the terrace
            // is not fully set up during that call.
            _tileFactory.SetTileTerrace(this);
            _tilesInMemory = new ConcurrentDictionary<string, Tile>();
        }
        public List<TileInfo> GetTilesInfo(TerRect rect, Display display)
        {
            // The factory picks the tile indices and zoom level that cover the rectangle for this
            // display; expanding the crop throws if its indices are reversed.
            TerTileCrop terTileCrop = _tileFactory.CreateTerTileCrop(rect, display);
            List<TileInfo> tileInfoList = terTileCrop.TileInfoList;
            return tileInfoList;
        }

        #region -- Get Tile -----------------------------------------------------------------------------
        /// <summary>
        /// Each tier feeds the faster one: a disk hit is added to memory, and a created tile is
        /// added to memory and also saved to disk.
        /// </summary>
        public Tile GetTile(TileInfo tileInfo)
        {
            // first try in memory
            Tile tile = GetTile_FromMemory(tileInfo);
            if(tile != null) return tile;

            // second try in repository 
            tile = GetTile_FromCache(tileInfo);
            if(tile != null) return tile;

            // new tile
            tile = CreateNewTile(tileInfo);
            return tile;
        }
        /// <summary>
        /// Runs on the caller's thread and returns tiles in the crop's order, with the top row
        /// first.
        /// </summary>
        public List<Tile> GetTiles(TerRect rect, Display display)
        {
            List<Tile> tiles = new List<Tile>();
            List<TileInfo> tileInfos = GetTilesInfo(rect, display);

            foreach(var tileinfo in tileInfos)
            {
                Tile tile = GetTile(tileinfo);
                tiles.Add(tile);
            }

            return tiles;
        }
        public Tile GetTile_FromMemory(TileInfo tileInfo)
        {
            Tile tile;
            // On a miss TryGetValue leaves tile null, which callers treat as not in memory.
            _tilesInMemory.TryGetValue(tileInfo.ToString(), out tile);
            return tile;
        }
        public Tile GetTile_FromCache(TileInfo tileInfo)
        {
            if(_IsTileInCache(tileInfo))
            {
                string filepath = _GetTileRepositoryFilePath(tileInfo);
                Tile tile = Tile.ReadTile(filepath, tileInfo);

                if(tile != null)
                {
                    // If another thread has already stored a tile under this key, that tile stays
                    // in memory, while the tile just read from disk is still returned to this
                    // caller.
                    lock(_tilesInMemory)
                    {
                        if(!_tilesInMemory.ContainsKey(tile.TileInfo.ToString()))
                        {
                            _tilesInMemory.GetOrAdd(tile.TileInfo.ToString(), tile);
                        }
                    }

                    return tile;
                }

                return null;
            }

            return null;
        }

        /// <summary>
        /// Tiles are appended to the caller's list under lock(tiles), so code reading that list
        /// while the task runs must take the same lock. Tiles found in memory or on disk are
        /// appended first and newly created tiles after them, so the list order can differ from the
        /// crop order.
        /// </summary>
        public static Task GetTiles_UsingTask(CancellationToken token,
            TiledTerrace tiledTerrace, TerRect rect, Display display, List<Tile> tiles)
        {
            return Task.Factory.StartNew(() =>
            {
                List<TileInfo> tileInfos = tiledTerrace.GetTilesInfo(rect, display);

                List<TileInfo> unknown = new List<TileInfo>();

                foreach(var tileInfo in tileInfos)
                {
                    // Cancellation is checked between tiles and ends the task quietly, leaving any
                    // tiles already added in the list.
                    if(token.IsCancellationRequested) return;

                    Tile tile = tiledTerrace.GetTile_FromMemory(tileInfo);
                    if(tile != null)
                    {
                        lock(tiles)
                        {
                            tiles.Add(tile);
                        }
                        continue;
                    }

                    tile = tiledTerrace.GetTile_FromCache(tileInfo);
                    if(tile != null)
                    {
                        lock(tiles)
                        {
                            tiles.Add(tile);
                        }
                        continue;
                    }

                    unknown.Add(tileInfo);
                }

                if(token.IsCancellationRequested) return;

                // Fires once after the memory and disk pass, with true only if every tile was
                // found there, so a caller can redraw before the slower creation begins.
                if(tiledTerrace.OnTerraceTileReady != null)
                    tiledTerrace.OnTerraceTileReady(!unknown.Any());

                int count = unknown.Count;
                int i = 0;

                foreach(var tileInfo in unknown)
                {
                    if(token.IsCancellationRequested) return;

                    i++;
                    // With 3 unknown tiles the event fires again with false, false, true, after
                    // the earlier false from the first pass.
                    var complete = i == count;

                    Tile tile = tiledTerrace.CreateNewTile(tileInfo);

                    lock(tiles)
                    {
                        tiles.Add(tile);
                    }

                    if(tiledTerrace.OnTerraceTileReady != null)
                        tiledTerrace.OnTerraceTileReady(complete);
                }
            });
        }
        #endregion

        public TerPoint GetTileCenter(Tile tile)
        {
            return GetTileCenter(tile.TileInfo);
        }
        /// <summary>
        /// All tile geometry comes from the factory; the terrace only forwards the request.
        /// </summary>
        public TerPoint GetTileCenter(TileInfo tileInfo)
        {
            return _tileFactory.GetTileCenter(tileInfo);
        }
        public TerRect GetTileRect(Tile tile)
        {
            return GetTileRect(tile.TileInfo);
        }
        public TerRect GetTileRect(TileInfo tileInfo)
        {
            return _tileFactory.GetTileRect(tileInfo);
        }


        public void ClearTilesInMemory()
        {
            // Only the memory tier is cleared; repository files remain, so later lookups load them
            // again from disk.
            _tilesInMemory.Clear();
        }
        /// <summary>
        /// Deletes repository files with the tile extension in any subfolder whose last access time
        /// is older than the given span; a file that cannot be deleted is skipped and left in
        /// place.
        /// </summary>
        public void RemoveRepositoryFilesNotAccessedRecently(TimeSpan maxSpanNotAccessed)
        {
            if(!Directory.Exists(_repositoryRoot)) return;

            DateTime utcNow = DateTime.UtcNow;

            string filter = '*' + TileInfo.TileFileExtension;
            string[] repositoryFiles = Directory.GetFiles(_repositoryRoot, filter, SearchOption.AllDirectories);
            foreach(string filePath in repositoryFiles)
            {
                FileInfo fileInfo = new FileInfo(filePath);
                // With a span of 7 days, a file last accessed 8 days ago gives a diff of 8 days
                // and is deleted.
                var diff = utcNow - fileInfo.LastAccessTimeUtc;

                if(diff > maxSpanNotAccessed)
                {
                    try
                    {
                        File.Delete(filePath);
                    }catch(Exception)
                    {
                    }
                }
            }
        }

        public Tile CreateNewTile(TileInfo tileInfo)
        {
            // The factory may return a tile with ImageOk false; such a tile is still kept in
            // memory but is not written to disk.
            var tile = _tileFactory.CreateNewTile(tileInfo);

            lock(_tilesInMemory)
            {
                if(!_tilesInMemory.ContainsKey(tile.TileInfo.ToString()))
                {
                    _tilesInMemory.GetOrAdd(tile.TileInfo.ToString(), tile);
                }
            }

            // Only tiles with a usable image are saved to disk, so a tile with a bad image is
            // created again after memory is cleared instead of being loaded from a file.
            if(tile.ImageOk)
                _SaveTileInCache(tile);

            return tile;

        }

        public TileFactoryBase TileFactory
        {
            get { return _tileFactory; }
        }

        /// <summary>
        /// Checks if Tile is cached in the cache folder (disk)
        /// </summary>
        /// <param name="tileInfo"></param>
        bool _IsTileInCache(TileInfo tileInfo)
        {
            string filepath = _GetTileRepositoryFilePath(tileInfo);
            return File.Exists(filepath);
        }

        DirectoryInfo _GetTileRepositoryDirectory(TileInfo tileInfo)
        {
            return new DirectoryInfo(_GetTileRepositoryFolder(tileInfo));
        }

        public string GetRepositoryRoot()
        {
            return _repositoryRoot;
        }

        string _GetTileRepositoryFolder(TileInfo tileInfo)
        {
            // The repository layout is root, then the factory's short name, then the zoom level,
            // then TileFilename, for example root/<short name>/2/road_3_5_2.tile.
            string foldername = Path.Combine(_repositoryRoot, _tileFactory.GetShortProjName(), tileInfo.zoomLevel.ToString());
            return foldername;
        }
        string _GetTileRepositoryFilePath(TileInfo tileInfo)
        {
            return Path.Combine(_GetTileRepositoryFolder(tileInfo), tileInfo.TileFilename);
        }

        void _SaveTileInCache(Tile tile)
        {
            // SaveTile creates the zoom folder if it is missing, and throws if ImageOk is false.
            tile.SaveTile(_GetTileRepositoryFilePath(tile.TileInfo));
        }
    }
}
