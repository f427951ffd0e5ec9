namespace ESECDbOperations
{
    /// <summary>
    /// One field of a table in the database structure file.
    /// </summary>
    public class SQLFieldData
    {
        public string Name;
        public int Type;
        public int Size;
        public bool PrimaryKey;
        public bool AutoIncrement;
        public bool UniqueKey;
        public bool UniqueComposite;
    }
}
