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
        public BuildingStructure(IntegrationBase integrationBase, DtoDivision model, Type type, bool useFreeAttributes = false)
        {
            // Without a topology division the constructor returns here, and every list property
            // stays null, so callers must check for that.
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
                // The exception list grows when a load fails, so its size before the call tells
                // whether this load added an error.
                var count = integrationBase.ExceptionList?.Count ?? 0;
                // The two calls differ only in the fourth argument.
                objectList = useFreeAttributes == true 
                    ? integrationBase.ApiCore.DtObjects.GetObjects((Guid)model.TopologyDivisionId, type, true, false, false)
                    : integrationBase.ApiCore.DtObjects.GetObjects((Guid)model.TopologyDivisionId, type, true, true, false);

                if (integrationBase.ExceptionList != null && integrationBase.ExceptionList.Count > count)
                {
                    // A failed load is treated as no objects, which leaves every path unmatched
                    // and every list empty.
                    objectList = new List<DtObject>();
                }
            }

            // Set lookup keeps the per-path membership test constant time.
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
            foreach (var str in _topologyList)
            {
                var list2 = str.Split(new[] {_separator});
                // Only paths whose last segment is the Id of a loaded object become rows;
                // level-only paths and type-name paths are set aside.
                if (Guid.TryParse(list2[list2.Length - 1], out var guid) && objIdLookup.Contains(guid) == true)
                {
                    buildingStructureList.Add(list2);
                }
                else
                {
                    errorList.Add(str);
                }
            }
            
            BuildingStructureList = new List<string[]>();
            for (var i = 0; i < buildingStructureList.Count; i++)
            {
                var source = buildingStructureList[i].ToList<string>();
                var str2 = source.Last<string>();

                // Trailing Id segments are stripped so only level names remain, and each object
                // gets the row index as its OrderNumber. For example, "Site|Storey 1|<id>" at
                // index 4 gives the row ["Site","Storey 1"] and OrderNumber 4.
                while (Guid.TryParse(str2, out var item))
                {
                    var dtObject = Enumerable.FirstOrDefault<DtObject>(objectList, x => x.Id == item);
                    if (dtObject != null)
                    {
                        dtObject.OrderNumber = i;
                    }

                    source.Remove(str2);
                    str2 = source.Last<string>();
                }

                BuildingStructureList.Add(source.ToArray());
            }

            // Objects never reached in the tree have no OrderNumber and take objectList.Count as
            // their key. That sorts them after matched ones when there are no more rows than
            // objects. OrderBy is stable, so ties keep load order.
            this.ObjectList = Enumerable.ToList<DtObject>(Enumerable.OrderBy<DtObject, int>(objectList, obj => obj.OrderNumber.GetValueOrDefault(objectList.Count)));
            // Rows can differ in length, so the longest one sets the column count. With no rows it
            // is 0.
            Depth = (BuildingStructureList.Count > 0) ? Enumerable.Max<string[]>(BuildingStructureList, a => a.Length) : 0;
            var list3 = new List<string>();
            var str3 = "Level ";
            for (var j = 0; j < Depth; j++)
            {
                // The prefix already ends in a space, so Depth 2 gives "Level 1" and "Level 2".
                var item = string.Format("{0}{1}", str3, j + 1);
                list3.Add(item);
            }

            BuildingStructures = list3;
        }

        /// <summary>
        /// Depth-first walk that appends one separator-joined path per node, always parent before
        /// children.
        /// </summary>
        private void WalkThroughTheTree(DtoTopology topology, string name, string type, List<DtObject> objectList, ref List<string> list)
        {
            if (name == null)
            {
                name = "";
            }

            if ((topology != null) && (topology.Children != null) && ((topology.Children as List<DtoTopology>).Count > 0))
            {
                foreach (var topology2 in topology.Children)
                {
                    if (topology2.Type == "TopologyDivision")
                    {
                        string str = null;
                        if (!string.IsNullOrEmpty(name))
                        {
                            str = name + _separator + topology2.Name;
                        }
                        else
                        {
                            str = topology2.Name;
                        }

                        list.Add(str);
                        if (topology2.Children != null)
                        {
                            WalkThroughTheTree(topology2, str, type, objectList, ref list);
                        }
                    }
                    else if (topology2.Type == "Topology")
                    {
                        string str2;
                        if (!string.IsNullOrEmpty(name))
                        {
                            str2 = name + _separator + topology2.Name;
                        }
                        else
                        {
                            str2 = topology2.Name;
                        }

                        list.Add(str2);
                        if (topology.Children != null)
                        {
                            WalkThroughTheTree(topology2, str2, type, objectList, ref list);
                        }
                    }
                    else if (topology2.Type == "TopologyItem")
                    {
                        string str3;
                        if (!string.IsNullOrEmpty(name))
                        {
                            str3 = name + _separator + topology2.Name;
                        }
                        else
                        {
                            str3 = topology2.Name;
                        }

                        list.Add(str3);
                        if (topology.Children != null)
                        {
                            WalkThroughTheTree(topology2, str3, type, objectList, ref list);
                        }
                    }
                    else
                    {
                        string str4 = null;
                        if (((topology2.Type != "TopologyDivision") && (topology2.Type != "Topology")) &&
                            ((topology2.Type != "TopologyItem") && (topology2.Id != Guid.Empty)))
                        {
                            // Other nodes end their path in their type name, replaced below by
                            // their Id when they are of the chosen type or their first child is a
                            // loaded object.
                            str4 = name + _separator + topology2.Type;
                        }

                        if ((!string.IsNullOrEmpty(name) && (topology2 != null)) && ((topology2.Id != Guid.Empty) &&
                                                                                     (topology2.Type == _objectType.Name)))
                        {
                            str4 = name + _separator + topology2.Id;
                        }

                        if (!string.IsNullOrEmpty(name) && (topology2.Children != null))
                        {
                            var list2 = Enumerable.ToList<DtoTopology>(topology2.Children);
                            if ((topology2.Children != null) && (list2.Count > 0))
                            {
                                var topology3 = list2[0];
                                if ((Enumerable.FirstOrDefault<DtObject>(objectList, o => o.Id == topology3.Id) !=
                                     null) && (topology3.Type == topology3.Type))
                                {
                                    str4 = name + _separator + topology2.Id;
                                }
                            }
                        }
                        else
                        {
                            // At the top level such a node contributes its Name alone.
                            str4 = topology2.Name;
                        }

                        if (str4 != null)
                        {
                            list.Add(str4);
                        }

                        // Nodes of the chosen type are leaves here, so the walk does not descend
                        // into them.
                        if ((topology2.Type != _objectType.Name) && (topology.Children != null))
                        {
                            WalkThroughTheTree(topology2, str4, type, objectList, ref list);
                        }
                    }
                }
            }
        }

        public string ModelName { get; set; }
        public int Depth { get; private set; }
        public List<string[]> BuildingStructureList { get; private set; }
        public List<DtObject> ObjectList { get; private set; }
        public List<string> BuildingStructures { get; private set; }

        private readonly Type _objectType;
        private readonly List<string> _topologyList;
        /// <summary>
        /// A node name containing this character splits into extra levels when paths are split.
        /// </summary>
        private char _separator = '|';
    }
}
