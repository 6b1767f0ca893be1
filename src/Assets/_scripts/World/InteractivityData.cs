namespace LORRIVEX
{
    /// <summary>What an interactive build part carries: the manager's own data and the id of the part it belongs to.</summary>
    public class InteractivityData
    {
        public object data;
        public int parentId;
    }
}
