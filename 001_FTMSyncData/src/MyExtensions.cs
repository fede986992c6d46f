/*
 * Equality extensions for Project and ExtraData: public properties must match under both
 * comparers, and public instance fields must match too.
 */
namespace FTM.Sync.Data
{
    public static class MyExtensions
    {
        public static bool AreEqual(this Project x, Project y)
        {
            return PropertyCompare.Equal(x, y) && MemberCompare.Equal(x, y);
        }

        public static bool AreEqual(this ExtraData x, ExtraData y)
        {
            return PropertyCompare.Equal(x, y) && MemberCompare.Equal(x, y);
        }
    }
}
