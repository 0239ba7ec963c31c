/*
 * Builds a flat view of a model's topology tree for one object type, as rows of level names. The
 * constructor loads the division's topology and the matching objects through the API.
 * WalkThroughTheTree then appends one pipe-separated path per visited node to _topologyList. Only
 * paths ending in the Id of a loaded object are kept. Their trailing Guid segments are stripped to
 * form the rows, and each object's OrderNumber is set to its row index so ObjectList follows row
 * order. Depth and the level names come from the longest row.
 */
namespace BimPlusExcelIntegration.Classes
{
    using BimPlus.Client.Integration;
    using BimPlus.Sdk.Data.DbCore;
    using BimPlus.Sdk.Data.TenantDto;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class BuildingStructure
    {
        /// <summary>
        /// When the model's TopologyDivisionId is null or Guid.Empty this returns at once, leaving
        /// every list property, ModelName and BuildingStructures null and Depth 0, so callers must
        /// check for that.
        /// </summary>
        public BuildingStructure(IntegrationBase integrationBase, DtoDivision model, Type type, bool useFreeAttributes = false)
        {
            if (model.TopologyDivisionId.GetValueOrDefault() == Guid.Empty)
            {
                return;
            }

            BuildingStructureList = new List<string[]>();
            ModelName = model.Name;
            ObjectList = new List<DtObject>();

            _objectType = type;
            DtoTopology rootTopology;
            using (new TraceCodeTime("Load topology"))
            {
                rootTopology = integrationBase.ApiCore.Objects.GetTopology((Guid)model.TopologyDivisionId, false);
            }

            List<DtObject> objectList;
            using (new TraceCodeTime("Load objects"))
            {
                // Errors are detected by comparing the ExceptionList count before and after
                // GetObjects. If it grew, the result is replaced by an empty list, so no path
                // matches and there are no rows.
                var count = integrationBase.ExceptionList?.Count ?? 0;
                // The two calls differ only in the fourth argument, chosen by useFreeAttributes.
                objectList = useFreeAttributes == true 
                    ? integrationBase.ApiCore.DtObjects.GetObjects((Guid)model.TopologyDivisionId, type, true, false, false)
                    : integrationBase.ApiCore.DtObjects.GetObjects((Guid)model.TopologyDivisionId, type, true, true, false);

                if (integrationBase.ExceptionList != null && integrationBase.ExceptionList.Count > count)
                {
                    objectList = new List<DtObject>();
                }
            }

            // The set of loaded Ids gives constant-time membership tests when filtering paths
            // below.
            var objIdLookup = new HashSet<Guid>();
            foreach (var obj in objectList)
            {
                objIdLookup.Add(obj.Id);
            }
            
            _topologyList = new List<string>();
            
            using (new TraceCodeTime("BuildingStructure", "WalkThroughTheTree"))
            {
                WalkThroughTheTree(rootTopology, "", type.Name, objectList, ref _topologyList);
            }

            var buildingStructureList = new List<string[]>();
            var errorList = new List<string>();
            // Keeps only paths whose final segment is the Id of a loaded object; intermediate
            // paths end in a name and go to errorList. For example, "Building|Storey 1|<wall Id>"
            // is kept and "Building|Storey 1" is not.
            foreach (var path in _topologyList)
            {
                // A node name that itself contains '|' splits into extra segments and so adds
                // columns to its row.
                var segments = path.Split(new[] {_separator});
                if (Guid.TryParse(segments[segments.Length - 1], out var guid) && objIdLookup.Contains(guid) == true)
                {
                    buildingStructureList.Add(segments);
                }
                else
                {
                    errorList.Add(path);
                }
            }
            
            BuildingStructureList = new List<string[]>();
            // Strips trailing Guid segments so each row holds only level names, and stamps every
            // object whose Id was stripped with OrderNumber = i. For example, row 3
            // ["Building","Storey 1",g] becomes ["Building","Storey 1"] and object g gets
            // OrderNumber 3.
            for (var i = 0; i < buildingStructureList.Count; i++)
            {
                var row = buildingStructureList[i].ToList<string>();
                var lastSegment = row.Last<string>();

                while (Guid.TryParse(lastSegment, out var item))
                {
                    var dtObject = Enumerable.FirstOrDefault<DtObject>(objectList, x => x.Id == item);
                    if (dtObject != null)
                    {
                        dtObject.OrderNumber = i;
                    }

                    row.Remove(lastSegment);
                    lastSegment = row.Last<string>();
                }

                BuildingStructureList.Add(row.ToArray());
            }

            // Objects left without an OrderNumber use objectList.Count as their sort key. OrderBy
            // is stable, so equal keys keep their load order.
            this.ObjectList = Enumerable.ToList<DtObject>(Enumerable.OrderBy<DtObject, int>(objectList, obj => obj.OrderNumber.GetValueOrDefault(objectList.Count)));
            // Depth is the longest row length, e.g. 2 for ["Building","Storey 1"], and sets how
            // many level names are generated. With no rows it is 0 and BuildingStructures is
            // empty.
            Depth = (BuildingStructureList.Count > 0) ? Enumerable.Max<string[]>(BuildingStructureList, a => a.Length) : 0;
            var levelNames = new List<string>();
            var levelPrefix = "Level ";
            for (var j = 0; j < Depth; j++)
            {
                // The prefix already ends in a space, so Depth 2 gives "Level 1" and "Level 2".
                var item = string.Format("{0}{1}", levelPrefix, j + 1);
                levelNames.Add(item);
            }

            BuildingStructures = levelNames;
        }

        /// <summary>
        /// Depth-first walk that appends one path per visited node to list, prefixing the parent
        /// path held in name plus the separator. A node reached with an empty parent path gets just
        /// its own name.
        /// </summary>
        private void WalkThroughTheTree(DtoTopology topology, string name, string type, List<DtObject> objectList, ref List<string> list)
        {
            // Object nodes may recurse with a null path, and turning it into an empty string makes
            // their children start fresh top-level paths.
            if (name == null)
            {
                name = "";
            }

            if ((topology != null) && (topology.Children != null) && ((topology.Children as List<DtoTopology>).Count > 0))
            {
                foreach (var child in topology.Children)
                {
                    // A division is descended into only when it has a Children collection. The
                    // Topology and TopologyItem branches test the parent's Children, which is
                    // non-null here, so they always recurse.
                    if (child.Type == "TopologyDivision")
                    {
                        string path = null;
                        if (!string.IsNullOrEmpty(name))
                        {
                            path = name + _separator + child.Name;
                        }
                        else
                        {
                            path = child.Name;
                        }

                        list.Add(path);
                        if (child.Children != null)
                        {
                            WalkThroughTheTree(child, path, type, objectList, ref list);
                        }
                    }
                    else if (child.Type == "Topology")
                    {
                        string path;
                        if (!string.IsNullOrEmpty(name))
                        {
                            path = name + _separator + child.Name;
                        }
                        else
                        {
                            path = child.Name;
                        }

                        list.Add(path);
                        if (topology.Children != null)
                        {
                            WalkThroughTheTree(child, path, type, objectList, ref list);
                        }
                    }
                    else if (child.Type == "TopologyItem")
                    {
                        string path;
                        if (!string.IsNullOrEmpty(name))
                        {
                            path = name + _separator + child.Name;
                        }
                        else
                        {
                            path = child.Name;
                        }

                        list.Add(path);
                        if (topology.Children != null)
                        {
                            WalkThroughTheTree(child, path, type, objectList, ref list);
                        }
                    }
                    else
                    {
                        // Any other node type is an object node, whose path is picked by a chain
                        // where a later match wins. The candidates, in order, are parent|Type when
                        // the Id is set, parent|Id when the type equals _objectType.Name, and
                        // parent|Id when its first child is a loaded object.
                        string path = null;
                        if (((child.Type != "TopologyDivision") && (child.Type != "Topology")) &&
                            ((child.Type != "TopologyItem") && (child.Id != Guid.Empty)))
                        {
                            path = name + _separator + child.Type;
                        }

                        if ((!string.IsNullOrEmpty(name) && (child != null)) && ((child.Id != Guid.Empty) &&
                                                                                 (child.Type == _objectType.Name)))
                        {
                            path = name + _separator + child.Id;
                        }

                        // This if/else runs last. When the parent path is empty or the node has no
                        // Children collection, path becomes the bare child.Name, replacing any
                        // Type or Id path chosen above.
                        if (!string.IsNullOrEmpty(name) && (child.Children != null))
                        {
                            var children = Enumerable.ToList<DtoTopology>(child.Children);
                            if ((child.Children != null) && (children.Count > 0))
                            {
                                var firstChild = children[0];
                                if ((Enumerable.FirstOrDefault<DtObject>(objectList, o => o.Id == firstChild.Id) !=
                                     null) && (firstChild.Type == firstChild.Type))
                                {
                                    path = name + _separator + child.Id;
                                }
                            }
                        }
                        else
                        {
                            path = child.Name;
                        }

                        // Nodes with no chosen path add no entry but are still walked below.
                        if (path != null)
                        {
                            list.Add(path);
                        }

                        // Nodes of the requested object type are leaves: their children are not
                        // walked, so the object's Id ends its path.
                        if ((child.Type != _objectType.Name) && (topology.Children != null))
                        {
                            WalkThroughTheTree(child, path, type, objectList, ref list);
                        }
                    }
                }
            }
        }

        public string ModelName { get; set; }
        public int Depth { get; private set; }
        /// <summary>
        /// One row per kept path, holding the level names above an object. Rows may differ in
        /// length, up to Depth.
        /// </summary>
        public List<string[]> BuildingStructureList { get; private set; }
        public List<DtObject> ObjectList { get; private set; }
        /// <summary>
        /// Column labels "Level 1" to "Level n", where n is Depth, one per position in the longest
        /// row.
        /// </summary>
        public List<string> BuildingStructures { get; private set; }

        private readonly Type _objectType;
        private readonly List<string> _topologyList;
        /// <summary>
        /// Joins path segments in WalkThroughTheTree and splits them back in the constructor, so
        /// both sides depend on this one value.
        /// </summary>
        private char _separator = '|';
    }
}
