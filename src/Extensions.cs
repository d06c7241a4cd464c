/*
 * Casting shortcuts over ObjectId.GetObject, which opens through the top transaction;
 * GetCurrentSpace opens the block table record that CurrentSpaceId names.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace ArcEdit
{
    /// <summary>
    /// Opens objects through the top transaction.
    /// </summary>
    public static class Extensions
    {
        public static T GetObject<T>(this ObjectId id, OpenMode mode) where T : DBObject
        {
            return (T)id.GetObject(mode);
        }

        public static BlockTableRecord GetCurrentSpace(this Database db, OpenMode mode)
        {
            return db.CurrentSpaceId.GetObject<BlockTableRecord>(mode);
        }
    }
}
