namespace UnityEditorInternal
{
    /// <summary>
    /// What the editor tells the linker about a build, read from JSON; field names follow the
    /// file's keys.
    /// </summary>
    public class EditorToLinkerData
    {
        public TypeInSceneData[] typesInScene;

        public class TypeInSceneData
        {
            public string managedAssemblyName;
            public string fullManagedTypeName;
            public string moduleName;
        }
    }
}
