// Stand-in for the host: the Grasshopper SDK types that the plug-in, the example and the tests call.
// It keeps a component's params and runs its solution once; nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list, tree }

    /// <summary>
    /// Only Error and Warning exist in this stub, unlike Grasshopper, whose levels also include
    /// Blank and Remark.
    /// </summary>
    public enum GH_RuntimeMessageLevel { Error, Warning }

    public enum GH_Exposure { primary }

    /// <summary>
    /// A parameter: its names and access, the data the host put in or the component put out.
    /// </summary>
    public class GH_Param
    {
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public object PersistentData { get; protected set; }
        public object VolatileData { get; set; }
    }

    /// <summary>
    /// Registers a component's params in the order they are added.
    /// </summary>
    public abstract class GH_ParamManager
    {
        protected readonly List<GH_Param> Params;

        protected GH_ParamManager(List<GH_Param> parameters)
        {
            Params = parameters;
        }

        public GH_Param this[int index] => Params[index];

        public void AddParameter(GH_Param param)
        {
            Params.Add(param);
        }

        protected void Add(string name, string nickName, string description, GH_ParamAccess access)
        {
            AddParameter(new GH_Param { Name = name, NickName = nickName, Description = description, Access = access });
        }

        public void AddTextParameter(string name, string nickName, string description, GH_ParamAccess access)
        {
            AddParameter(new Parameters.Param_String { Name = name, NickName = nickName, Description = description, Access = access });
        }
    }

    public class GH_InputParamManager : GH_ParamManager
    {
        public GH_InputParamManager(List<GH_Param> parameters) : base(parameters) { }
    }

    public class GH_OutputParamManager : GH_ParamManager
    {
        public GH_OutputParamManager(List<GH_Param> parameters) : base(parameters) { }

        /// <summary>
        /// These point, curve, mesh, number and integer adders all register a plain untyped
        /// GH_Param, unlike Grasshopper, which adds a typed parameter for each kind.
        /// </summary>
        public void AddPointParameter(string name, string nickName, string description, GH_ParamAccess access) => Add(name, nickName, description, access);
        public void AddCurveParameter(string name, string nickName, string description, GH_ParamAccess access) => Add(name, nickName, description, access);
        public void AddMeshParameter(string name, string nickName, string description, GH_ParamAccess access) => Add(name, nickName, description, access);
        public void AddNumberParameter(string name, string nickName, string description, GH_ParamAccess access) => Add(name, nickName, description, access);
        public void AddIntegerParameter(string name, string nickName, string description, GH_ParamAccess access) => Add(name, nickName, description, access);
    }

    public class GH_ComponentParamServer
    {
        public List<GH_Param> Input { get; } = new List<GH_Param>();
        public List<GH_Param> Output { get; } = new List<GH_Param>();
    }

    public interface IGH_DataAccess
    {
        bool GetData<T>(string name, ref T destination);
        bool SetData(string name, object data);
        bool SetDataList(string name, IEnumerable data);
        bool SetDataTree(string name, IGH_DataTree tree);
    }

    /// <summary>
    /// A component as Grasshopper holds it: registered params, runtime messages and one solution per call.
    /// </summary>
    public abstract class GH_Component : IGH_DataAccess
    {
        private readonly List<KeyValuePair<GH_RuntimeMessageLevel, string>> messages = new List<KeyValuePair<GH_RuntimeMessageLevel, string>>();

        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        {
            // The description argument is dropped in this stub, unlike Grasshopper, which keeps it
            // as the component's Description.
            Name = name;
            NickName = nickname;
            Category = category;
            SubCategory = subCategory;
            RegisterInputParams(new GH_InputParamManager(Params.Input));
            RegisterOutputParams(new GH_OutputParamManager(Params.Output));
        }

        public string Name { get; }
        public string NickName { get; }
        public string Category { get; }
        public string SubCategory { get; }
        public string Message { get; set; }
        public GH_ComponentParamServer Params { get; } = new GH_ComponentParamServer();
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap Icon => null;
        public Bitmap Icon_24x24 => Icon;
        public abstract Guid ComponentGuid { get; }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            messages.Add(new KeyValuePair<GH_RuntimeMessageLevel, string>(level, text));
        }

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
        {
            return messages.Where(m => m.Key == level).Select(m => m.Value).ToList();
        }

        /// <summary>
        /// Runs one solution as the solver does: outputs, messages and Message cleared first.
        /// </summary>
        public void ComputeData()
        {
            foreach (var param in Params.Output) param.VolatileData = null;
            messages.Clear();
            Message = null;
            // SolveInstance runs exactly once per call here, unlike Grasshopper, which calls it
            // once per iteration over the matched input data.
            SolveInstance(this);
        }

        bool IGH_DataAccess.GetData<T>(string name, ref T destination)
        {
            var param = Params.Input.Find(p => p.Name == name);
            var data = param?.VolatileData ?? param?.PersistentData;
            // Only GH_String is unwrapped, and any other value must already be a T or false is
            // returned, unlike Grasshopper, which converts between its data types.
            if (data is GH_String text) data = text.Value;
            if (!(data is T)) return false;
            destination = (T)data;
            return true;
        }

        bool IGH_DataAccess.SetData(string name, object data) => SetOutput(name, data);
        bool IGH_DataAccess.SetDataList(string name, IEnumerable data) => SetOutput(name, data);
        bool IGH_DataAccess.SetDataTree(string name, IGH_DataTree tree) => SetOutput(name, tree);

        private bool SetOutput(string name, object data)
        {
            var param = Params.Output.Find(p => p.Name == name);
            if (param == null) return false;
            param.VolatileData = data;
            return true;
        }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_String : GH_Param
    {
        public void SetPersistentData(GH_String data)
        {
            PersistentData = data;
        }
    }
}

namespace Grasshopper.Kernel.Types
{
    public class GH_String
    {
        public GH_String(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public override string ToString() => Value;
    }
}

namespace Grasshopper.Kernel.Data
{
    public class GH_Path
    {
        public GH_Path(params int[] indices)
        {
            Indices = indices;
        }

        public int[] Indices { get; }

        public override string ToString() => "{" + string.Join(";", Indices) + "}";
        public override bool Equals(object obj) => obj is GH_Path other && other.ToString() == ToString();
        public override int GetHashCode() => ToString().GetHashCode();
    }

    public interface IGH_DataTree
    {
        int BranchCount { get; }
        int DataCount { get; }
    }
}

namespace Grasshopper
{
    /// <summary>
    /// Items in branches, each branch under its path.
    /// </summary>
    public class DataTree<T> : IGH_DataTree
    {
        private readonly Dictionary<GH_Path, List<T>> branches = new Dictionary<GH_Path, List<T>>();

        public void Add(T data, GH_Path path)
        {
            if (!branches.TryGetValue(path, out var branch)) branches[path] = branch = new List<T>();
            branch.Add(data);
        }

        public int BranchCount => branches.Count;
        public int DataCount => branches.Values.Sum(b => b.Count);
        public List<T> Branch(GH_Path path) => branches[path];
        public List<T> AllData() => branches.Values.SelectMany(b => b).ToList();
    }
}
