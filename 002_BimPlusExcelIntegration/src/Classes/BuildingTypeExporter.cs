/*
 * Exports a list of DtObjects to an Excel worksheet as one row per object and later reads the
 * user's edits back into those objects. The constructor reads DtObject's properties by reflection,
 * reduces the column list to Id followed by AttributeGroups, and merges the attribute definitions
 * of every object plus the free attribute templates into _allAttributeValues, whose order fixes
 * the attribute column order. ImportBuildingType writes headers, building structure columns,
 * values, dropdowns, locks and number formats, then protects the sheet and hosts a checked combo
 * box whose ItemCheck handler hides or shows column groups through
 * _columnAttributeValueDictionary. It returns a snapshot of old values, and that snapshot must be
 * passed to GetChangedItems, which compares unlocked cells against it and writes differences into
 * the objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using BimPlus.Client.Integration;
using BimPlus.Sdk.Data;
using BimPlus.Sdk.Data.DbCore;
using BimPlus.Sdk.Data.IfcData;
using BimPlus.Sdk.Data.Structure;
using BimPlus.Sdk.Data.TenantDto;
using BimPlusExcelIntegration.WinForms;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Action = System.Action;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using TraceLevel = System.Diagnostics.TraceLevel;
using IWin32Window = System.Windows.Forms.IWin32Window;
using ItemCheckEventArgs = System.Windows.Forms.ItemCheckEventArgs;
using CheckState = System.Windows.Forms.CheckState;
using Worksheet = Microsoft.Office.Interop.Excel.Worksheet;

namespace BimPlusExcelIntegration.Classes
{
	public class BuildingTypeExporter : ExcelExporter
	{
		#region Fields
		/// <summary>
		/// Type being exported; it supplies the property set key in the constructor and is exposed
		/// through Type.
		/// </summary>
		private readonly Type _type;
		/// <summary>
		/// Objects whose attribute groups are merged into _allAttributeValues when
		/// BuildPropertyNames runs in the constructor.
		/// </summary>
		private readonly List<DtObject> _dtObjects;
		/// <summary>
		/// Merged group/name entries, one sheet column each, in the order groups and names were
		/// first met; assigned once in BuildPropertyNames.
		/// </summary>
		private List<AttributeValue> _allAttributeValues;
		/// <summary>
		/// Public properties of DtObject itself, not of _type, so every exported object is read
		/// through the same PropertyInfo set.
		/// </summary>
		private readonly PropertyInfo[] _propertyInfos;
		/// <summary>
		/// Name to PropertyInfo lookup built in BuildPropertyNames; every property read and write
		/// in this class goes through it, so it must exist before any of them runs.
		/// </summary>
		private Dictionary<string, PropertyInfo> _propertyInfosDictionary;
		/// <summary>
		/// Entries whose stored string values are turned into doubles; filled by
		/// BuildChangeDefinitionType and used by GetProperties and ImportBuildingType.
		/// </summary>
		private readonly List<AttributeValue> _changeDefinitionType;

		/// <summary>
		/// Rebuilt on each GetProperties call; maps a group name to the attribute names flagged
		/// internal, each with the value true.
		/// </summary>
		private Dictionary<string, DtoAttributesGroup> _internalAttributeGroups;
		/// <summary>
		/// Rebuilt on each GetProperties call like the internal map, but for attributes flagged
		/// changeable.
		/// </summary>
		private Dictionary<string, DtoAttributesGroup> _isChangeableAttributeGroups;
		/// <summary>
		/// Free attribute templates merged in as extra groups; both group and attribute keys are
		/// lowercased.
		/// </summary>
		private readonly List<DtoAttributeTemplate> _freeAttributes;
		/// <summary>
		/// One array of structure level names per exported object, indexed like the list passed to
		/// ImportBuildingType.
		/// </summary>
		private readonly List<string[]> _buildingStructureList;

		/// <summary>
		/// Maps a sheet column number to its attribute entry; built in ImportBuildingType and read
		/// by PSets_ItemCheck and the autofit loop.
		/// </summary>
		internal Dictionary<int, AttributeValue> _columnAttributeValueDictionary;
		private List<string> _propertyNames;

		/// <summary>
		/// Empty, so the exclusion checks in GetAttributeValues and
		/// GetAllAttributesGroupsProperties filter no group out.
		/// </summary>
		private static readonly string[] _excludedAttributesGroupNames = new string[0];

		private static string[] _lockedProperties = new[]
		{
			"type",
			"model",
			"layer"
		};

		/// <summary>
		/// Placeholder in PropertyNames that expands into one column per entry of
		/// _allAttributeValues instead of a single column.
		/// </summary>
		public static string AttributeGroupsName = nameof(DtObject.AttributeGroups);

		private static Guid guid = Guid.Parse("1846D0E4-FEFA-408A-898A-99F3CC9A981B");

		/// <summary>
		/// Group key added to an object's AttributeGroups to collect the definitions
		/// GetChangedItems changed; it is removed again at the start of each GetChangedItems call.
		/// </summary>
		internal static string ChangedAttributesName = $"Changed{guid}";

		/// <summary>
		/// Lowercase group names compared by exact match, so attributes are expected under these
		/// lowercase keys.
		/// </summary>
		private const string DormerioAttributes = "dormerio attributes";
		private const string PsetStaircommon = "pset_staircommon";
		#endregion

		#region Constructor
		#endregion

		#region Public Methods / Instance
		/// <summary>
		/// Fields are assigned before BuildPropertyNames because it reads _dtObjects,
		/// _freeAttributes and _propertyInfos; BuildChangeDefinitionType only fills its list, which
		/// is first read later by GetProperties.
		/// </summary>
		public BuildingTypeExporter(Application application, IntegrationBase intBase, Type type,
			List<DtObject> dtObjects, bool userCanEdit, List<string[]> buildingStructureList,
			List<DtoAttributeTemplate> freeAttributes) : base(application, userCanEdit)
		{
			_type = type;
			_dtObjects = dtObjects;
			_freeAttributes = freeAttributes;
			_buildingStructureList = buildingStructureList;

			_changeDefinitionType = new List<AttributeValue>();

			// Reflection over DtObject rather than _type, so the available column names do not
			// depend on the exported type.
			_propertyInfos = typeof(DtObject).GetProperties();

			// Reads a project-level attribute by a fixed id; the null-conditional chain turns a
			// missing attribute into an empty string below.
			var att = intBase.ApiCore.DtObjects
				.GetAttribute(intBase.CurrentProject.Id,
					Guid.Parse("3d7404a8-f2e7-4418-b87a-daf1597cfb49"))?.Value;

			var str = att?.ToString() ?? "";

			// The local guid hides the static field of the same name. When the stored value parses
			// as a Guid the local is replaced with a second fixed id; otherwise the value TryParse
			// leaves in it is passed on unchanged.
			if (Guid.TryParse(str, out Guid guid))
			{
				guid = Guid.Parse("96923B54-65EF-4457-A6C1-384B8DDD5A4A");
			}

			// Property sets are looked up by the key DbObjectList derives from the exported type.
			PSets = intBase.ApiCore.DtObjects.GetPropertySets(DbObjectList.GetKey(_type), guid);


			// BuildPropertyNames creates _propertyInfosDictionary and _allAttributeValues, which
			// every later call depends on.
			BuildPropertyNames();
			BuildChangeDefinitionType();
		}

		private IEnumerable<DtoAttributeTemplate> PSets { get; set; }

		/// <summary>
		///     Returns all allowed property names of published type
		/// </summary>
		public List<string> PropertyNames
		{
			get => _propertyNames;
			private set => _propertyNames = value;
		}

		internal Type Type => _type;

		/// <summary>
		///     Returns the value of the named property as string.
		///     If the named property is not found then null is returned.
		/// </summary>
		public object GetPropertyString(object item, string propertyName)
		{
			object value = null;
			// Unknown property names give null; known ones are formatted by the base class
			// ObjectToString.
			if (_propertyInfosDictionary.TryGetValue(propertyName, out PropertyInfo propInfo))
			{
				value = propInfo.GetValue(item);
				value = ObjectToString(value);
			}

			return value;
		}

		/// <summary>
		/// Produces one entry per key in each of the item's attribute groups, keeping the raw
		/// stored value (a definition or an unconverted JObject) in Value.
		/// </summary>
		public List<AttributeValue> GetAttributeValues(DtObject item)
		{
			var list = new List<AttributeValue>();
			if (!_propertyInfosDictionary.TryGetValue(AttributeGroupsName, out PropertyInfo propInfo))
			{
				return list;
			}

			// Only a concrete Dictionary of groups matches; any other value gives an empty list,
			// and null groups are skipped by the check below.
			if (propInfo.GetValue(item) is Dictionary<string, DtoAttributesGroup> groupsDictionary)
			{
				foreach (var groupName in groupsDictionary.Keys)
				{
					if (groupsDictionary.TryGetValue(groupName, out DtoAttributesGroup propertySet) &&
						_excludedAttributesGroupNames.FirstOrDefault(e => e == groupName) == null && propertySet != null)
					{
						if (propertySet.Count > 0)
						{
							foreach (var property in propertySet)
							{
								var attributeValue = new AttributeValue
								{
									AttributeGroup = groupName,
									AttributeName = property.Key,
									Value = property.Value
								};

								list.Add(attributeValue);
							}
						}
					}
				}
			}

			return list;
		}

		/// <summary>
		/// Builds the column model. Per group and name the first definition found across all items
		/// wins, JObject entries are converted, and internal definitions are left out. Free
		/// attribute templates are then added under lowercased keys, each entry gets a CLR type
		/// from its type string, and a second pass attaches dropdown sources.
		/// </summary>
		public List<AttributeValue> GetAllAttributesGroupsProperties(List<DtObject> items)
		{
			var propertySets = new Dictionary<string, DtoAttributesGroup>();
			var propertyList = new List<AttributeValue>();
			foreach (var item in items)
			{
				if (_propertyInfosDictionary.TryGetValue(AttributeGroupsName, out PropertyInfo propInfo))
				{
					if (propInfo.GetValue(item) is IDictionary<string, DtoAttributesGroup> dictionary)
					{
						foreach (var groupName in dictionary.Keys)
						{
							if (dictionary.TryGetValue(groupName, out DtoAttributesGroup propertySet))
							{
								if (_excludedAttributesGroupNames.FirstOrDefault(e => e == groupName) == null)
								{
									// A group is created as soon as its name is seen, so a group
									// whose entries are all internal still exists, just empty.
									if (!propertySets.TryGetValue(groupName,
											out DtoAttributesGroup propertySetNew))
									{
										propertySetNew = new DtoAttributesGroup();
										propertySets.Add(groupName, propertySetNew);
									}

									if (propertySet != null)
									{
										foreach (var kvp in propertySet)
										{
											if (!propertySetNew.ContainsKey(kvp.Key))
											{
												DtoAttributDefinition definition = null;
												if (kvp.Value is DtoAttributDefinition)
												{
													definition = kvp.Value as DtoAttributDefinition;
												}
												else
												{
													if (kvp.Value is JObject jObject)
													{
														definition = GetAttributDefinitionFromJObject(jObject);
													}
												}

												if (definition != null)
												{
													if (!definition.IsInternal)
													{
														propertySetNew.AddProperty(kvp.Key, definition);
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}

			if (_freeAttributes != null)
			{
				// Lowercased enum names let the template's control type match regardless of letter
				// case.
				var dataTypes = Enum.GetNames(typeof(Controltype)).Select(s => s.ToLower()).ToList();
				foreach (var freeAttribute in _freeAttributes)
				{
					string group = null;
					// Templates without a name contribute nothing.
					if (freeAttribute.Name != null) group = freeAttribute.Name.ToLower();
					if (@group != null)
					{
						DtoAttributesGroup propertySetNew = null;
						if (!propertySets.ContainsKey(@group))
						{
							propertySetNew = new DtoAttributesGroup();
							propertySets.Add(@group, propertySetNew);
						}
						else
						{
							propertySetNew = propertySets[@group];
						}

						foreach (var freeAttrib in freeAttribute.FreeAttributes)
						{
							string name = null;
							if (freeAttrib.Name != null) name = freeAttrib.Name.ToLower();

							// An existing key from the objects' own definitions takes priority
							// over a free attribute of the same lowercased name.
							if (!propertySetNew.ContainsKey(name))
							{
								DtoAttributDefinition def = new DtoAttributDefinition
								{
									Type = freeAttrib.FreeAttribTypeStr,
									IsChangeable = freeAttrib.Changeable != 0,
									Group = freeAttribute.Name,
									Id = freeAttrib.Id
								};

								if (!string.IsNullOrEmpty(freeAttrib.ControlType))
								{
									// A control type with no matching enum name leaves Control
									// unset.
									var controlTypeIndex = dataTypes.IndexOf(freeAttrib.ControlType.ToLower());
									if (controlTypeIndex >= 0)
									{
										def.Control = (Controltype)controlTypeIndex;
									}
								}

								if (freeAttrib.EnumDefinition != null)
								{
									// Kept as raw text and parsed into a dropdown dictionary in
									// the second pass below.
									def.OriginalEnumDefinitionSelectString = freeAttrib.EnumDefinition;
								}

								def.Name = name;
								propertySetNew.Add(name, def);
							}
						}
					}
				}
			}

			// Flattens groups into one entry per group/name pair; group order is the order of
			// first appearance, objects first, then free attributes.
			foreach (var kvp in propertySets)
			{
				foreach (var kkvp in kvp.Value)
				{
					var value = new AttributeValue {AttributeGroup = kvp.Key, AttributeName = kkvp.Key, Value = kkvp.Value};

					if (kkvp.Value is DtoAttributDefinition definition)
					{
						if (!string.IsNullOrEmpty(definition.Type))
						{
							Type type = null;
							type = GetTypeFromAttributDefinition(definition.Type);

							// Unrecognised type strings leave PropertyType null, which later makes
							// GetNumberFormat choose text formatting.
							if (type != null) value.PropertyType = type;
						}
					}

					propertyList.Add(value);
				}
			}

			foreach (var attributeValue in propertyList)
			{
				// Dropdown sources are tried in order: an EnumDefinition object becomes a
				// dictionary, an EnumDefinition array becomes a list, otherwise a select string is
				// parsed, otherwise a boolean type gets a FALSE/TRUE list.
				if (attributeValue.Value is DtoAttributDefinition attributDefinition)
				{
					// A Boolean EnumDefinition is treated as if no enum definition were present
					// and falls through to the select string and boolean checks.
					if (attributDefinition.EnumDefinition != null && !(attributDefinition.EnumDefinition is Boolean))
					{
						if (attributDefinition.EnumDefinition is JObject jDictionary)
						{
							attributeValue.DropDownDictionary = JsonConvert.DeserializeObject(jDictionary.ToString(),
								typeof(Dictionary<object, string>)) as Dictionary<object, string>;
						}
						else
						{
							if (attributDefinition.EnumDefinition is JArray jArray)
							{
								attributeValue.DropDownList = JsonConvert.DeserializeObject(jArray.ToString(),
									typeof(List<string>)) as List<string>;
							}
						}
					}
					else if (attributDefinition.OriginalEnumDefinitionSelectString != null)
					{
						// Parses "key|text" pairs separated by semicolons; for example
						// "1|Red;2|Blue" gives {1:"Red", 2:"Blue"}. A part without exactly one bar
						// stops parsing and keeps the pairs read so far, so "1|Red;x;2|Blue" gives
						// only {1:"Red"}.
						var parts = attributDefinition.OriginalEnumDefinitionSelectString.Split(';');
						if (parts.Any())
						{
							var dictionary = new Dictionary<object, string>();
							foreach (var part in parts)
							{
								var keyValue = part.Split('|');
								if (keyValue.Count() != 2)
								{
									break;
								}

								// Keys that are not integers are skipped; a repeated integer key
								// makes Dictionary.Add throw.
								if (int.TryParse(keyValue[0], out int key))
								{
									dictionary.Add(key, keyValue[1]);
								}
							}

							// An empty result is ignored by the DropDownDictionary setter, leaving
							// any earlier dictionary in place.
							attributeValue.DropDownDictionary = dictionary;
						}
					}
					else if (attributDefinition.DataType == typeof(Boolean))
					{
						attributeValue.CreateBooleanDropDownList();
					}
				}
			}

			return propertyList;
		}

		public List<AttributeValue> GetAllAttributeValues()
		{
			// Returns the field itself, so callers share the list used to lay out columns.
			return _allAttributeValues;
		}

		#region FillItems

		/// <summary>
		/// Topology is the first item, followed by each attribute group once in column order, all
		/// checked because every column starts visible; PSets_ItemCheck maps the item text back to
		/// columns.
		/// </summary>
		private void FillItems(CheckedComboBox pSets)
		{
			pSets.Items.Add(Properties.Resources.Topology, true);

			foreach (var value in _allAttributeValues)
			{
				var groupName = value.AttributeGroup;

				if (!pSets.Items.Contains(groupName))
				{
					pSets.Items.Add(groupName, true);
				}
			}
		}
		#endregion

		#region ImportBuildingType
		public Dictionary<DtObject, Dictionary<string, object>> ImportBuildingType(List<DtObject> list,
			IWin32Window window, Type itemType, BuildingTypeExporter exporter, Worksheet workSheet,
			BuildingStructure buildingStructure)
		{
			// Without a sheet nothing is written and no snapshot is returned.
			if (workSheet == null)
			{
				return null;
			}

			// Column names and per-item values come from the exporter argument, while column
			// layout comes from this instance's _allAttributeValues.
			var properties = exporter.PropertyNames;
			Dictionary<DtObject, Dictionary<string, object>> propertyValues = null;

			using (new TraceCodeTime("Load elements", "Import types"))
			{
				// Snapshot of old values keyed by object; GetChangedItems later compares cells
				// against it. Building it also converts JObject entries in the objects' own groups
				// in place.
				propertyValues = GetProperties(list);
			}

			Range range = null;
			// Every cell starts unlocked; only columns collected in columnsToLock are locked, and
			// locking takes effect once the sheet is protected at the end.
			workSheet.Cells.Locked = false;
			workSheet.Cells.Font.Name = "Arial";
			workSheet.Cells.Font.Size = 10;

			_columnAttributeValueDictionary = new Dictionary<int, AttributeValue>();
			for (var i = 0; i < properties.Count; i++)
			{
				if (properties[i] == AttributeGroupsName)
				{
					// Attribute k goes to column col + k. With PropertyNames [Id,
					// AttributeGroups], i is 1, so the first attribute lands at _idPropertyIndex +
					// 1, matching where the header loop below writes it.
					var col = i + _idPropertyIndex;
					_columnAttributeValueDictionary = _allAttributeValues
						.Select((value, index) => new {index = index + col, value})
						.ToDictionary(pair => pair.index, pair => pair.value);
				}
			}

			var previous = "";
			var modelColumn = 0;
			var typeColumn = 0;
			int idColumn = default;
			var typeName = itemType.Name;
			int rowOffset;

			var row = _idRowIndex;
			var column = _idColumnIndex;
			var depth = buildingStructure.Depth;

			// Writes the header row at _idRowIndex and group titles in the row above it; the
			// column counter must follow exactly the same steps as the data loop so headers and
			// values line up.
			for (var i = 0; i < properties.Count; i++)
			{
				var propName = properties[i];
				object displayName = null;

				if (propName != AttributeGroupsName)
				{
					workSheet.Cells[_idRowIndex, column] = propName;

					range = workSheet.Cells[row, column] as Range;
					// Tags the id header cell with the identity marker so GetChangedItems can find
					// the id column and header row through GetIdentityIdentifierRange.
					range.ID = _identityIdentifier;
					range.Locked = true;
					range.Font.Bold = true;
					range.Font.Size = 10;
					column++;

					range = workSheet.Cells[_idRowIndex - 1, column] as Range;
					range.Locked = true;
					range.Font.Bold = true;
					range.Font.Size = 12;

					// Merges the title cell above the building structure columns across depth
					// columns, starting just right of the id column.
					range = workSheet.Range[workSheet.Cells[_idRowIndex - 1, column],
						workSheet.Cells[_idRowIndex - 1, column + depth - 1]];

					range.Columns.Merge(Type.Missing);
					range.Value2 = "BuildingStructure " + buildingStructure.ModelName;

					// Level names are read by index up to depth, so BuildingStructures needs at
					// least depth entries when it is not empty.
					if (buildingStructure.BuildingStructures != null && buildingStructure.BuildingStructures.Count > 0)
					{
						for (var j = 0; j < depth; j++)
						{
							range = workSheet.Cells[row, column] as Range;
							range.Font.Bold = true;
							range.Font.Size = 10;
							range.Value = buildingStructure.BuildingStructures[j];
							range.Locked = true;
							column++;
						}
					}

					// Resets to _idPropertyIndex; the increment at the end of the outer loop then
					// moves to the first attribute column.
					column = _idPropertyIndex;
				}
				else
				{
					for (var j = 0; j < _allAttributeValues.Count; j++)
					{
						var attributeValue = _allAttributeValues[j];
						DtoAttributDefinition definition = null;

						if (attributeValue.Value != null)
						{
							definition = attributeValue.Value as DtoAttributDefinition;
							if (definition != null)
							{
								displayName = definition.Name;
							}
						}

						if (displayName == null)
						{
							displayName = attributeValue.AttributeName;
						}

						if (displayName != null)
						{
							// MODEL and TYPE headers are matched case-insensitively; those columns
							// are skipped in the data loop and filled later from the structure and
							// the item type name.
							if (string.Compare(displayName.ToString().ToUpper(), "MODEL",
									StringComparison.Ordinal) == 0)
							{
								modelColumn = column;
							}

							if (string.Compare(displayName.ToString().ToUpper(), "TYPE",
									StringComparison.Ordinal) == 0)
							{
								typeColumn = column;
							}

							workSheet.Cells[row, column] = displayName;
							range = workSheet.Cells[row, column] as Range;
							// The "group|name" ID lets GetChangedItems find the attribute again
							// whatever the header text says; a group or name containing a bar
							// yields more than two parts there and is not matched.
							range.ID = attributeValue.AttributeGroup + "|" + attributeValue.AttributeName;
							range.Locked = true;
							range.Font.Bold = true;
							range.Font.Size = 10;
						}

						string currentGroup = definition != null ? definition.Group : attributeValue.AttributeGroup;

						// A group title is written only above the first column of each run of the
						// same group; for groups A, A, B the titles sit over the first and third
						// columns and the middle cell stays empty but locked.
						if (currentGroup != null && currentGroup != previous)
						{
							previous = definition != null ? definition.Group : currentGroup;
							workSheet.Cells[row - 1, column] = currentGroup;
							range = workSheet.Cells[row - 1, column] as Range;
							range.Locked = true;
							range.Font.Bold = true;
							range.Font.Size = 12;
						}
						else
						{
							range = workSheet.Cells[row - 1, column] as Range;
							range.Locked = true;
						}

						// No increment after the last attribute because the outer loop increments
						// once more.
						if (j < _allAttributeValues.Count - 1)
						{
							column++;
						}
					}
				}

				column++;
			}

			row++;
			// First data row; all later range operations span from here to the last written row.
			rowOffset = row;

			var attributesWithDropDown = new List<DtoAttributDefinition>();

			// Each attribute with an EnumDefinition is test-fitted with a dropdown in cell A1. A
			// false return records its definition, those attributes later get no dropdown and a
			// locked column, and A1 is cleared afterwards.
			foreach (var attributeValue in
				_allAttributeValues.FindAll(v => (v.Value as DtoAttributDefinition)?.EnumDefinition != null))
			{
				var definition = (attributeValue.Value as DtoAttributDefinition);
				try
				{
					range = workSheet.Cells[1, 1];
					if (!attributeValue.CreateDropDown(range))
					{
						attributesWithDropDown.Add(definition);
					}

					range.Value = null;
				}
				catch (Exception e)
				{
					Trace.Write(e.Message);
				}
			}

			var errorForAttributesWithDropDown = attributesWithDropDown != null && attributesWithDropDown.Count > 0;

			var columnsToLock = new Dictionary<int, bool>();

			var columnsToFormat = new Dictionary<int, string>();

			// Groups structure arrays by their concatenated text in order of first appearance.
			// count is the number of distinct array instances in a group, since arrays compare by
			// reference. The query is lazy and is evaluated again on every Count and ElementAt
			// call.
			var linergroup = _buildingStructureList.GroupBy(i => string.Concat(i)).Select(x => new
				{structure = x, count = x.Distinct().Count()});

			bool sameStructure = true;

			if (linergroup != null)
			{
				if (linergroup.FirstOrDefault() != null)
				{
					var currentIndex = 0;
					// Checks that rows with the same structure are contiguous: group i should
					// start at the sum of the earlier counts. For [A, A, B] the groups are A(2)
					// and B(1); index 2 holds B, so the structure stays uniform. For [A, B, A]
					// index 2 holds A rather than B, so per-row writing is used and the MODEL
					// column is cleared.
					for (var i = 1; i < linergroup.Count(); i++)
					{
						var previousStructure = string.Concat(linergroup.ElementAt(i).structure.Key);
						currentIndex = currentIndex + linergroup.ElementAt(i - 1).count;

						var currentStructure = string.Concat(_buildingStructureList[currentIndex]);
						if (string.Compare(currentStructure, previousStructure) != 0)
						{
							sameStructure = false;
							modelColumn = 0;
							break;
						}
					}
				}
			}

			using (new TraceCodeTime(nameof(ImportBuildingType), "FillingList"))
			{
				for (var i = 0; i < list.Count; i++)
				{
					var item = list[i];

					// When groups are not contiguous, each row's structure parts are written cell
					// by cell; otherwise they are written later as one block per group.
					if (!sameStructure)
					{
						var parts = new string[0];
						column = _idColumnIndex + 1;

						// Rows beyond the structure list get empty parts, leaving their structure
						// cells blank but still locked.
						if (_buildingStructureList.Any() && i < _buildingStructureList.Count)
						{
							parts = _buildingStructureList[i];
						}

						for (int l = 0; l < depth; l++)
						{
							range = workSheet.Cells[row, column] as Range;

							if (l < parts.Count())
							{
								if (!string.IsNullOrEmpty(parts[l]))
								{
									range.Value = parts[l];
								}
							}

							if (!columnsToLock.ContainsKey(column))
							{
								columnsToLock.Add(column, true);
							}

							column = column + 1;
						}
					}

					column = _idPropertyIndex;

					// Current attribute values of this object, used to tell which attributes it
					// actually has.
					var values = exporter.GetAttributeValues(item);
					if (propertyValues.TryGetValue(item, out Dictionary<string, object> properties1))
					{
						// Starts at the id column for plain properties; after one is written the
						// counter resets to _idPropertyIndex so the trailing increment reaches the
						// first attribute column.
						column = _idColumnIndex;
						for (var j = 0; j < properties.Count; j++)
						{
							var property = properties[j];
							var isLocked = false;
							object value = null;

							if (property != AttributeGroupsName)
							{
								if (properties1.TryGetValue(property, out value))
								{
									value = exporter.ObjectToString(value);

									if (value != null)
									{
										workSheet.Cells[row, column] = value.ToString();
									}

									// The lock state of a column is decided by the first row that
									// reaches it; later rows cannot change it. The Id column is
									// always locked, and other plain properties stay unlocked.
									if (!columnsToLock.ContainsKey(column))
									{
										if (property == nameof(DtObject.Id))
										{
											idColumn = column;
											isLocked = true;
										}
										else
										{
											if (UserCanEdit)
											{
												isLocked = false;
											}
										}
									}

									if (!columnsToLock.ContainsKey(column))
									{
										columnsToLock.Add(column, isLocked);
									}
								}
								else
								{
									// The snapshot is built from the same PropertyNames, so a
									// missing key means the two have diverged; the property name
									// becomes the exception message.
									throw new NullReferenceException(property);
								}

								column = _idPropertyIndex;
							}
							else
							{
								for (var k = 0; k < _allAttributeValues.Count; k++)
								{
									// MODEL and TYPE columns still advance the counter but are
									// filled after this loop.
									if (column != modelColumn && column != typeColumn)
									{
										isLocked = false;
										range = workSheet.Cells[row, column];
										var allAttributeValue = _allAttributeValues[k];

										DtoAttributDefinition found = null;
										if (errorForAttributesWithDropDown)
										{
											// Matches a failed dropdown attribute
											// case-insensitively on group and name; such cells get
											// no dropdown and are locked below.
											found = attributesWithDropDown.Find(d =>
												d.Group.ToUpper() == allAttributeValue.AttributeGroup.ToUpper() &&
												d.Name.ToUpper() == allAttributeValue.AttributeName.ToUpper());

											if (found != null)
											{
												Trace.WriteLine(found.ToString());
											}
										}

										// True only when this object already holds the attribute;
										// the boolean dictionary branch below relies on it.
										var hasAllreadyThisAttribute = false;
										if (item.AttributeGroups != null)
										{
											if (item.AttributeGroups.ContainsKey(allAttributeValue.AttributeGroup))
											{
												if (item.AttributeGroups[allAttributeValue.AttributeGroup]
													.ContainsKey(allAttributeValue.AttributeName))
												{
													hasAllreadyThisAttribute = true;
												}
											}
										}

										var attributeFromFile = values.FirstOrDefault(v
											=> v.AttributeGroup == allAttributeValue.AttributeGroup &&
											   v.AttributeName == allAttributeValue.AttributeName);

										var attributeFromFileDefinitionType = _changeDefinitionType.FirstOrDefault(a
											=> a.AttributeGroup == allAttributeValue.AttributeGroup &&
											   a.AttributeName == allAttributeValue.AttributeName);

										// A typed entry from _changeDefinitionType replaces the
										// merged entry for this cell while keeping its dropdown
										// dictionary. The assignment changes the shared entry, so
										// later rows see the dictionary too.
										if (attributeFromFileDefinitionType != null)
										{
											var dict = allAttributeValue.DropDownDictionary;
											allAttributeValue = attributeFromFileDefinitionType;
											if (dict != null)
											{
												// restoreDef
												allAttributeValue.DropDownDictionary = dict;
											}
										}

										DtoAttributDefinition definition = null;
										value = null;

										// Attribute absent on this object: only format and lock
										// are decided, and no value is written. The column locks
										// when the user cannot edit or the definition is not
										// changeable or is internal.
										if (attributeFromFile == null)
										{
											if (!columnsToFormat.ContainsKey(column))
											{
												var format = GetNumberFormat(null, allAttributeValue);
												if (format != null)
												{
													columnsToFormat.Add(column, format);
												}
											}

											if (!columnsToLock.ContainsKey(column))
											{
												if (!UserCanEdit)
												{
													isLocked = true;
												}

												definition =
													allAttributeValue.Value as DtoAttributDefinition;
												if (definition != null && !isLocked)
												{
													isLocked = !definition.IsChangeable || definition.IsInternal;
												}
											}
										}
										else
										{
											if (attributeFromFile != null)
											{
												object justString = null;
												// A default DateTime makes GetNumberFormat return
												// the short date pattern; a null value would give
												// text format for a DateTime type.
												if (allAttributeValue.PropertyType == typeof(DateTime))
												{
													justString = default(DateTime);
												}

												if (!columnsToFormat.ContainsKey(column))
												{
													var format = GetNumberFormat(justString, allAttributeValue);
													if (format != null)
													{
														columnsToFormat.Add(column, format);
													}
												}

												definition =
													attributeFromFile.Value as DtoAttributDefinition;

												if (definition != null)
												{
													if (!columnsToLock.ContainsKey(column) &&
														definition != null && !isLocked)
													{
														isLocked = !definition.IsChangeable || definition.IsInternal;
													}

													value = definition.Value;
													if (value is DateTime time)
													{
														// Drops the time part so the cell shows the date
														// alone.
														time = time.Date;
														value = time;
													}

													// Stored keys are turned into display text. With
													// string keys {"3":"Wall"} and a stored "3", the
													// value is parsed to 3, turned back into "3" because
													// the key type is string, and then shown as "Wall".
													// Keys not found pass through unchanged.
													if (allAttributeValue.DropDownDictionary != null)
													{
														if (value is string stringValue)
														{
															long keyAsLong = -1;
															if (long.TryParse(stringValue, out keyAsLong))
															{
																value = keyAsLong;
															}
														}

														if (value != null && allAttributeValue.GetDropDownDictionaryKeyType() ==
															typeof(string))
														{
															value = value.ToString();
														}

														value = allAttributeValue.GetValueFromKey(value);
													}

													// Structured JObject values cannot be edited as
													// text, so the column locks.
													if (!columnsToLock.ContainsKey(column) && value is JObject)
													{
														isLocked = true;
													}
												}

												if (!columnsToLock.ContainsKey(column) && !UserCanEdit)
												{
													isLocked = true;
												}
											}
										}

										if (found == null)
										{
											// The && binds tighter than ||, so dictionary
											// dropdowns are added even to locked cells while list
											// dropdowns are added only to unlocked ones.
											if (allAttributeValue.DropDownDictionary != null ||
												allAttributeValue.DropDownList != null && !isLocked)
											{
												if (allAttributeValue.DropDownDictionary != null &&
													allAttributeValue.DropDownDictionary.Any())
												{
													if (allAttributeValue != null &&
														allAttributeValue.PropertyType ==
														typeof(bool))
													{
														if (definition != null &&
															definition.Value != null &&
															hasAllreadyThisAttribute &&
															definition.Value is long)
														{
															// For example a stored 1L becomes "True", then
															// "TRUE", so it matches the boolean dropdown text.
															value = ((long) definition.Value != 0).ToString()
																.ToUpper();
															workSheet.Cells[row, column] = value;
														}
													}

													allAttributeValue.CreateDropDown(range);
												}

												if (allAttributeValue.DropDownList != null)
												{
													allAttributeValue.CreateDropDown(range);
													if (definition != null && definition.Value != null &&
														attributeFromFile != null)
													{
														value = definition.Value;

														// A long stored for a boolean definition is shown as
														// the base class TRUE/FALSE strings, 0 meaning
														// false.
														if (definition.Value is long &&
															definition.DataType == typeof(bool))
														{
															if ((long) definition.Value != 0)
															{
																value = TrueString;
															}
															else
															{
																value = FalseString;
															}
														}
													}
												}
											}
										}
										else
										{
											Trace.WriteLine(found.Name);
											// to prevent the extension of dropdown values to a wrong attribute
											isLocked = true;
										}

										if (value != null)
										{
											// Dates are written as DateTime so Excel stores real
											// dates and the column date format applies; other
											// values go in as text.
											if (value is DateTime)
											{
												workSheet.Cells[row, column] = value;
											}
											else
											{
												workSheet.Cells[row, column] = ObjectToString(value);
											}
										}

										if (!columnsToLock.ContainsKey(column))
										{
											columnsToLock.Add(column, isLocked);
										}
									}

									// Same increment rule as in the header loop, keeping data
									// columns aligned with the header columns.
									if (k < _allAttributeValues.Count - 1)
									{
										column++;
									}
								}
							}

							column++;
						}

						row++;
					}
				}

				// Row heights are set only when an Id column was written.
				if (idColumn > 0)
				{
					range = workSheet.Range[workSheet.Cells[rowOffset, Type.Missing],
						workSheet.Cells[row - 1, Type.Missing]];
					range.RowHeight = 12;
					(workSheet.Rows[2, Type.Missing] as Range).RowHeight = 16;
					(workSheet.Rows[1, Type.Missing] as Range).RowHeight = 18;
				}

				// Contiguous groups: each group's parts fill a block of groupCount rows per level.
				// With A(2) and B(1), the first two data rows get A's parts and the third gets
				// B's; level 0 is also copied into the MODEL column.
				if (sameStructure)
				{
					var firstRow = rowOffset;
					var lastRow = rowOffset;
					var structureIndex = 0;
					for (var i = 0; i < linergroup.Count(); i++)
					{
						if (i > 0)
						{
							structureIndex += linergroup.ElementAt(i - 1).count;
						}

						var parts = _buildingStructureList[structureIndex];
						var groupCount = linergroup.ElementAt(i).count;
						lastRow = firstRow + groupCount - 1;
						column = _idColumnIndex + 1;

						for (var l = 0; l < depth; l++)
						{
							var part = "";
							range = workSheet.Range[workSheet.Cells[firstRow, column],
								workSheet.Cells[lastRow, column]];

							if (l < parts.Length)
							{
								part = parts[l];
								if (!string.IsNullOrEmpty(part))
								{
									range.Value = part;
								}
							}

							if (!columnsToLock.ContainsKey(column))
							{
								columnsToLock.Add(column, true);
							}

							if (l == 0 && modelColumn > 0 && !string.IsNullOrEmpty(part))
							{
								range = workSheet.Range[workSheet.Cells[firstRow, modelColumn],
									workSheet.Cells[lastRow, modelColumn]];
								range.Value = part;

								if (!columnsToLock.ContainsKey(modelColumn))
								{
									columnsToLock.Add(modelColumn, true);
								}
							}

							column++;
						}

						firstRow = lastRow + 1;
					}
				}

				// Only the data rows are locked here; header cells were locked when they were
				// written.
				foreach (var lockColumn in columnsToLock.Where(entry => entry.Value))
				{
					range = workSheet.Range[workSheet.Cells[rowOffset, lockColumn.Key],
						workSheet.Cells[row - 1, lockColumn.Key]];
					SetLockedValue(range, true);
				}

				// Every data row in the TYPE column gets the exported type's name, and the column
				// is locked.
				if (typeColumn > 0 && !string.IsNullOrEmpty(typeName))
				{
					range = workSheet.Range[workSheet.Cells[rowOffset, typeColumn],
						workSheet.Cells[row - 1, typeColumn]];
					range.Value = typeName;
					SetLockedValue(range, true);
				}

				foreach (var formatColumn in columnsToFormat.Where(entry => !string.IsNullOrEmpty(entry.Value)))
				{
					range = workSheet.Range[workSheet.Cells[rowOffset, formatColumn.Key],
						workSheet.Cells[row - 1, formatColumn.Key]];
					range.NumberFormat = formatColumn.Value;
				}
			}

			// Adds an AutoFilter to the header row.
			range = workSheet.Rows[_idRowIndex, Type.Missing] as Range;
			if (range != null)
			{
				range.AutoFilter(1, Type.Missing, XlAutoFilterOperator.xlAnd, Type.Missing, true);
			}

			// Autofits columns from the first one onward and stops once colIndex passes the
			// attribute count plus _idPropertyIndex, which covers that count plus _idPropertyIndex
			// minus _idColumnIndex plus one columns.
			var colIndex = _idColumnIndex;
			foreach (var col in workSheet.Columns)
			{
				range = col as Range;
				range.AutoFit();
				colIndex++;

				if (colIndex > _columnAttributeValueDictionary.Count + _idPropertyIndex)
				{
					break;
				}
			}

			// The combo box is hosted at A1 through the VSTO worksheet; any failure here is only
			// traced, so the export still finishes.
			try
			{
				var vstoWorkSheet = Globals.Factory.GetVstoObject(workSheet);
				var pSets = new CheckedComboBox();

				FillItems(pSets);

				pSets.ItemCheck += PSets_ItemCheck;

				range = workSheet.Cells[1, 1] as Range;
				vstoWorkSheet.Controls.AddControl(pSets, range, "pSets");

				pSets.Text = pSets.GetCheckedItemsStringValue();
				pSets.Click += PSetsOnClick;
			}
			catch (Exception e)
			{
				Trace.WriteLine(
					$"{e.GetBaseException()}: {e.Message}");
				if (e.InnerException != null)
				{
					Trace.WriteLine(e.InnerException.Message);
				}
			}

			// Positional Excel Protect arguments: no password, and contents and scenarios
			// protected with UserInterfaceOnly, so code can still hide columns. Formatting
			// columns, inserting rows and filtering remain allowed to the user.
			workSheet.Protect(null, false, true, true, true, false, true, false, false, true, false, false,
				false, false, true, false);

			// Freezes the header rows and the columns up to the id column so they stay visible
			// while scrolling.
			Application.ActiveWindow.SplitRow = _idRowIndex;
			Application.ActiveWindow.SplitColumn = _idColumnIndex;
			Application.ActiveWindow.FreezePanes = true;

			SelectFirstCell(workSheet.Cells, _idRowIndex + 1);

			// Lists the attributes whose dropdown failed, so the user knows why their columns are
			// locked.
			if (attributesWithDropDown != null && attributesWithDropDown.Count > 0)
			{
				string attributeNameList =
					"These attributes can not be used \r\nbecause Excel can use a maximum of 255 characters for all entries:\r\n\r\n";

				for (int k = 0; k < attributesWithDropDown.Count; k++)
				{
					var definition = attributesWithDropDown[k];
					attributeNameList += string.Format("- {0} - {1}", definition.Group, definition.Name);
					if (k < attributesWithDropDown.Count - 1)
					{
						attributeNameList += "\r\n";
					}
				}

				MessageBoxHelper.ShowInformation(attributeNameList, window);
			}

			return propertyValues;
		}

		private void PSetsOnClick(object sender, EventArgs e)
		{
			var pSets = sender as CheckedComboBox;
			pSets?.ShowDropdown();
		}

		/// <summary>
		/// Hides or shows the columns belonging to the toggled item. Topology covers columns 2
		/// through _idPropertyIndex; a group covers the span from its first to its last mapped
		/// column. It acts on the active sheet, so that sheet must be the exported one, and an
		/// indeterminate state changes nothing.
		/// </summary>
		private void PSets_ItemCheck(object sender, ItemCheckEventArgs e)
		{
			int startColumn = 0;
			int endColumn = 0;
			CheckedComboBox.Dropdown.CustomCheckedListBox checkList = sender as CheckedComboBox.Dropdown.CustomCheckedListBox;
			if (checkList == null)
			{
				return;
			}

			var itemName = checkList.SelectedItem.ToString();

			if (itemName == Properties.Resources.Topology)
			{
				startColumn = 2;
				endColumn = _idPropertyIndex;
			}
			else
			{
				foreach (var kvp in _columnAttributeValueDictionary)
				{
					if (kvp.Value.AttributeGroup.Equals(itemName))
					{
						if (startColumn == 0)
							startColumn = kvp.Key;


						endColumn = kvp.Key;
					}
				}
			}


			var workSheet = Application.ActiveWorkbook.ActiveSheet as Worksheet;
			var chartRange = workSheet.Range[workSheet.Cells[1, startColumn], workSheet.Cells[1, endColumn]];

			if (e.NewValue == CheckState.Unchecked)
			{
				chartRange.EntireColumn.Hidden = true;
			}
			else
			{
				if (e.NewValue == CheckState.Checked)
				{
					chartRange.EntireColumn.Hidden = false;
				}
			}
		}

		#endregion

		#region GetChangedItems

		/// <summary>
		/// Compares every unlocked data cell against the snapshot from ImportBuildingType. Plain
		/// properties are set by reflection, while attribute changes are written into the object's
		/// own groups and registered under ChangedAttributesName. Each changed object appears once
		/// in the returned list.
		/// </summary>
		public List<DtObject> GetChangedItems(
			Dictionary<DtObject, Dictionary<string, object>> propertyValues,
			Worksheet existingSheet)
		{
			// Clears markers from an earlier call so only changes found now are registered.
			foreach (var kvp in propertyValues)
			{
				if (kvp.Key.AttributeGroups.Keys.Contains(ChangedAttributesName))
				{
					kvp.Key.AttributeGroups.Remove(ChangedAttributesName);
				}
			}

			var list = new List<DtObject>();

			Range usedRange;
			using (new TraceCodeTime("GetUsedCells", "GetChangedItems"))
			{
				usedRange = GetUsedCells(existingSheet);
			}

			if (usedRange == null) return list;

			// The tagged id header cell gives both the id column and the header row; without it no
			// cell can be tied to an object.
			var idRange = GetIdentityIdentifierRange(usedRange);
			var idColumn = idRange.Column;

			if (idColumn < 1) return list;

			var idRow = idRange.Row;

			foreach (Range cell in usedRange)
			{
				// Locked cells (Id, structure, TYPE, MODEL and non-editable attributes) are never
				// read as changes.
				if (!(bool) cell.Locked)
				{
					var column = cell.Column;
					var row = cell.Row;

					if (row > idRow && column >= idColumn)
					{
						var attribute = (existingSheet.Cells[idRow, column] as Range).Value2 as string;
						if (!string.IsNullOrEmpty(attribute))
						{
							var idValue = (existingSheet.Cells[row, idColumn] as Range)?.Value2;

							string idString = null;
							if (idValue != null)
							{
								// Only ids that Excel holds as text are accepted; any other cell
								// type is skipped.
								idString = idValue as string;
							}

							if (!string.IsNullOrEmpty(idString))
							{
								if (Guid.TryParse(idString, out Guid guid))
								{
									// Checked before this cell is processed, so an object already
									// in the list is not added twice.
									var hasAlreadyChanged = list.FirstOrDefault(i => i.Id == guid) != null;

									var dtObject = propertyValues
										.FirstOrDefault(kvp => kvp.Key.Id == guid).Key;
									if (dtObject != null && propertyValues.TryGetValue(dtObject,
											out Dictionary<string, object> properties))
									{
										object newValue =
											(existingSheet.Cells[row, column] as Range)?.Value2;

										var value = ObjectToString(newValue);

										// Header text equal to a snapshot key means a plain
										// property: string forms are compared and, on a
										// difference, the value is set by reflection. Conversion
										// failures are ignored, but the object is still listed.
										if (properties.TryGetValue(attribute, out object oldValue))
										{
											var oldString = ObjectToString(oldValue);
											if (!ObjectEquals(value, oldString))
											{
												PropertyInfo propInfo = null;
												if (_propertyInfosDictionary.TryGetValue(attribute,
														out propInfo))
												{
													try
													{
														propInfo.SetValue(dtObject, newValue);
													}
													catch (Exception)
													{
													}
												}

												if (!hasAlreadyChanged)
												{
													list.Add(dtObject);
												}
											}
										}
										else
										{
											// Otherwise the cell is an attribute. The snapshot's
											// cloned groups supply the old values, while
											// dtObject.AttributeGroups receives the changes.
											if (properties.TryGetValue(AttributeGroupsName,
												out object groupsObject))
											{
												if (groupsObject is Dictionary<string, DtoAttributesGroup>
													groupsDict)
												{
													AttributeValue foundAttributeValue = null;

													var attributeGroups = existingSheet.Cells[idRow, column] as Range;
													if (attributeGroups != null && attributeGroups.ID != null)
													{
														// The "group|name" tag written by ImportBuildingType
														// identifies the attribute.
														string id = attributeGroups.ID;
														string[] groupAndName = id.Split('|');

														if (groupAndName != null &&
															groupAndName.Count() == 2)
														{
															foundAttributeValue = _allAttributeValues.FirstOrDefault(
																n => n.AttributeGroup == groupAndName[0] &&
																	 n.AttributeName == groupAndName[1]);
														}
													}

													if (foundAttributeValue != null)
													{
														groupsDict.TryGetValue(
															foundAttributeValue.AttributeGroup,
															out DtoAttributesGroup propertySet);

														dtObject.AttributeGroups.TryGetValue(
															foundAttributeValue.AttributeGroup,
															out DtoAttributesGroup groupChanges);

														var propertySetExists = propertySet != null;

														// True whenever the cell text is not null, so an
														// empty cell never creates new groups.
														var internalValueChanged = value != null;

														if (internalValueChanged)
														{
															if (!propertySetExists)
															{
																propertySet = new DtoAttributesGroup();

																groupsDict.Add(
																	foundAttributeValue.AttributeGroup,
																	propertySet);
															}

															if (groupChanges == null)
															{
																groupChanges = new DtoAttributesGroup();
																dtObject.AttributeGroups.Add(
																	foundAttributeValue.AttributeGroup,
																	groupChanges);
															}
														}

														// On success TryGetValue overwrites oldValue with
														// the snapshot's definition for this attribute.
														var dictionaryContainsKey = propertySet != null &&
																						propertySet.TryGetValue(
																							foundAttributeValue
																								.AttributeName,
																							out oldValue);

														// The object lacks this attribute but the cell has
														// text: template clones with a null value are added
														// to both the snapshot and the object's group. The
														// comparison below then sees a null old value and
														// writes into the new entry.
														if (internalValueChanged && !dictionaryContainsKey &&
															propertySet != null)
														{
															var attributeValue = _allAttributeValues.FirstOrDefault(v
																=> v.AttributeGroup == foundAttributeValue.AttributeGroup
																   && v.AttributeName == foundAttributeValue.AttributeName);

															if (attributeValue != null)
															{
																var existingDef =
																	attributeValue.Value as DtoAttributDefinition;

																if (existingDef != null)
																{
																	var attributDef = (DtoAttributDefinition)existingDef
																		.Clone();
																	attributDef.Value = null;

																	propertySet.Add(foundAttributeValue.AttributeName,
																		attributDef);

																	oldValue = attributDef;

																	if (!groupChanges.ContainsKey(
																		foundAttributeValue.AttributeName))
																	{
																		attributDef = (DtoAttributDefinition)existingDef
																			.Clone();
																		attributDef.Value = null;

																		groupChanges.Add(
																			foundAttributeValue.AttributeName,
																			attributDef);
																	}
																}
															}
														}

														// Structured JObject values, old or defined, are not
														// compared.
														if (!(oldValue is JObject))
														{
															var definition = oldValue as DtoAttributDefinition;
															if (definition != null && !(definition.Value is JObject))
															{
																var oldDefValue = definition.Value;

																if (oldDefValue is DateTime oldTime)
																{
																	// Old dates are compared as short date strings; new
																	// dates are checked against that string further
																	// down.
																	oldDefValue = oldTime.ToShortDateString();
																}

																// Cell text is mapped back to its dropdown key
																// unless it already equals the stored value. For
																// example "Wall" with {"3":"Wall"} gives "3", and an
																// int property type turns that into 3.
																if (foundAttributeValue.DropDownDictionary != null && newValue != null && newValue is string)
																{
																	var newKey = foundAttributeValue.GetKeyFromValue(newValue as string);
																	if (!ObjectEquals(newValue, definition.Value))
																	{
																		newValue = newKey;
																	}

																	if ((newValue is string) && foundAttributeValue.PropertyType == typeof(int))
																	{
																		var keyInt = -1;
																		if (int.TryParse(newValue as string, out keyInt))
																		{
																			newValue = keyInt;
																		}
																	}
																}


																// For boolean attributes with a FALSE/TRUE list, the
																// cell text becomes true or false and then 1 or 0;
																// an old bool is mapped to 1 or 0 the same way
																// before comparing.
																if (foundAttributeValue.DropDownList != null)
																{
																	var valueFalse = foundAttributeValue.DropDownList
																		.FirstOrDefault(
																			v => v == FalseString);
																	if (valueFalse != null)
																	{
																		if (foundAttributeValue.PropertyType ==
																			typeof(bool))
																		{
																			if (newValue is string)
																			{
																				newValue = StringToBool(newValue as string);
																			}

																			if (newValue is bool)
																			{
																				if ((bool) newValue)
																				{
																					newValue = 1;
																				}
																				else
																				{
																					newValue = 0;
																				}

																				if (oldDefValue != null)
																				{
																					if (oldDefValue is bool)
																					{
																						if ((bool) oldDefValue)
																						{
																							oldDefValue = 1;
																						}
																						else
																						{
																							oldDefValue = 0;
																						}
																					}
																				}
																			}
																		}
																	}
																}

																// Trade Fix das wird leer uns sollte nicht als änderung gewertet werden
																if (foundAttributeValue != null && foundAttributeValue.AttributeName != null && foundAttributeValue.AttributeName.ToLower() == "trade" && foundAttributeValue.DropDownDictionary?.Count >= 80)
																{
																	if (string.IsNullOrEmpty(newValue as string) && oldDefValue is long && (long)oldDefValue == 0)
																	{
																		newValue = 0;
																	}
																}

																// Only non-internal attributes are written, and only
																// when the object's group already has this name;
																// definitionToChange is the object's own entry, not
																// the snapshot clone.
																if (!ObjectEquals(newValue, oldDefValue) && !definition.IsInternal &&
																	groupChanges != null && groupChanges.ContainsKey(
																		foundAttributeValue.AttributeName))
																{
																	var definitionToChange =
																		groupChanges[
																			foundAttributeValue.AttributeName] as
																			DtoAttributDefinition;
																	if (definitionToChange != null)
																	{
																		if (definitionToChange.DataType ==
																			typeof(DateTime))
																		{
																			if (newValue is string)
																			{
																				newValue = newValue.ToString();
																				// DateTime.TryParse uses the current culture, so
																				// date text must follow the workbook user's locale.
																				if (DateTime.TryParse(
																					newValue as string,
																					out DateTime parsedTime))
																				{
																					newValue = parsedTime;
																				}
																			}
																			else if (newValue is double)
																			{
																				// Converts an Excel serial day number by counting
																				// days from the first of January 1900, less two.
																				var excelDate = new DateTime(1900, 1, 1);
																				excelDate = excelDate.AddDays((double)newValue - 2);

																				newValue = excelDate;
																			}
																		}

																		if (newValue != null && newValue is DateTime newDate)
																		{
																			if (oldDefValue is string oldDateTimeAsString)
																			{
																				if (newDate.ToShortDateString().Equals(oldDateTimeAsString))
																				{
																					// Same date as before: continue moves straight to
																					// the next cell, so nothing is written or listed.
																					continue;
																				}
																			}
																		}

																		// Writes the new value and registers the changed
																		// definition under ChangedAttributesName, keyed by
																		// the definition's Id; the first registration for an
																		// Id is kept.
																		definitionToChange.Value = newValue;

																		if (!hasAlreadyChanged)
																		{
																			list.Add(dtObject);
																		}

																		if (!dtObject.AttributeGroups.ContainsKey(ChangedAttributesName))
																		{
																			dtObject.AttributeGroups.Add(ChangedAttributesName, new DtoAttributesGroup());
																		}

																		if (dtObject.AttributeGroups.ContainsKey(
																			ChangedAttributesName))
																		{
																			if (!((DtoAttributesGroup)dtObject
																				.AttributeGroups[
																					ChangedAttributesName])
																				.ContainsKey(definition.Id.ToString()))
																			{
																				((DtoAttributesGroup)dtObject
																					.AttributeGroups[
																						ChangedAttributesName]).Add(
																							definition.Id.ToString(),
																					definitionToChange);
																			}
																		}
																	}
																	else
																	{
																		// When the object's entry is not a definition, the
																		// snapshot definition takes the new value and
																		// replaces that entry in the object's group.
																		if (definition != null)
																		{
																			definition.Value = newValue;

																			groupChanges.Remove(foundAttributeValue.AttributeName);
																			groupChanges.Add(foundAttributeValue.AttributeName, definition);

																			if (!hasAlreadyChanged)
																			{
																				list.Add(dtObject);
																			}
																		}
																	}
																}
															}
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}

			return list;
		}

		#endregion

		/// <summary>
		/// Rebuilds every group with the JObject entries converted to definitions. Any other entry,
		/// and any that fails to convert, is stored as null.
		/// </summary>
		public static void ChangeJObjectAttribute(DtObject dtObject)
		{
			var groups = new Dictionary<string, DtoAttributesGroup>();
			foreach (var groupKvp in dtObject.AttributeGroups)
			{
				var propSet = new DtoAttributesGroup();
				groups.Add(groupKvp.Key, propSet);

				foreach (var kvp in groupKvp.Value)
				{
					var jObject = kvp.Value as JObject;
					DtoAttributDefinition def = null;
					if (jObject != null)
					{
						try
						{
							def = jObject.ToObject<DtoAttributDefinition>();
						}
						catch (Exception)
						{
						}
					}

					propSet.Add(kvp.Key, def);
				}
			}

			dtObject.AttributeGroups = groups;
		}

		/// <summary>
		/// Copies each group with cloned definitions; entries that are not definitions are dropped,
		/// while empty groups are kept.
		/// </summary>
		public static Dictionary<string, DtoAttributesGroup> CloneAttributeGroups(
			Dictionary<string, DtoAttributesGroup> attributeGroups)
		{
			var groups = new Dictionary<string, DtoAttributesGroup>();

			foreach (var groupKvp in attributeGroups)
			{
				var propSet = new DtoAttributesGroup();
				foreach (var kvp in groupKvp.Value)
				{
					if (kvp.Value is DtoAttributDefinition kvpDefinition)
					{
						var clone = kvpDefinition.Clone() as DtoAttributDefinition;
						propSet.Add(kvp.Key, clone);
					}
				}

				groups.Add(groupKvp.Key, propSet);
			}

			return groups;
		}

		public override int GetHeaderLinesCount()
		{
			// Header lines are the rows from the top down to the header row at _idRowIndex.
			return _idRowIndex;
		}

		public static ConnectorData AnalyzeStoredSheet(Worksheet sheet, List<ConnectorProperties> connectorProperties)
		{
			var connectorData = BaseAnalyzeStoredSheet(sheet, connectorProperties);

			// Column mapping is read only when the base analysis found the id header cell.
			if (connectorData.IdRange != null)
			{
				connectorData.ExcelSheetValues = GetExcelSheetValues(connectorData);
			}

			return connectorData;
		}
		#endregion

		#region Private Methods / Instance

		/// <summary>
		/// Three attributes whose values stored as strings are converted to doubles by
		/// GetProperties and typed as double in ImportBuildingType.
		/// </summary>
		private void BuildChangeDefinitionType()
		{
			var attributeValue = new AttributeValue(PsetStaircommon, "riserheight", typeof(double));
			_changeDefinitionType.Add(attributeValue);

			attributeValue = new AttributeValue(PsetStaircommon, "treadlength", typeof(double));
			_changeDefinitionType.Add(attributeValue);

			attributeValue = new AttributeValue(DormerioAttributes, "dach_korrekturfl_traufortgangschalung",
				typeof(double));
			_changeDefinitionType.Add(attributeValue);
		}

		/// <summary>
		/// Keeps only Id and AttributeGroups, with Id first and AttributeGroups last, so a typical
		/// result is [Id, AttributeGroups]. Property order from reflection is not relied on.
		/// </summary>
		private void BuildPropertyNames()
		{
			// ToDictionary throws if two properties share a name.
			_propertyInfosDictionary = _propertyInfos.ToDictionary(pi => pi.Name, pi => pi);
			var allItems = new[]
			{
				"Id", AttributeGroupsName
			};
			_propertyNames = new List<string>();

			var containsAttributeGroupsName = false;
			foreach (var propertyInfo in _propertyInfos)
			{
				if (allItems.FirstOrDefault(s => s == propertyInfo.Name) != null)
				{
					if (propertyInfo.Name != AttributeGroupsName)
					{
						_propertyNames.Add(propertyInfo.Name);
					}
					else
					{
						containsAttributeGroupsName = true;
					}
				}
			}

			var idIndex = _propertyNames.IndexOf("Id");
			if (idIndex >= 0)
			{
				if (idIndex > 0)
				{
					_propertyNames.RemoveAt(idIndex);
					_propertyNames.Insert(0, "Id");
				}
			}

			if (containsAttributeGroupsName)
			{
				_propertyNames.Add(AttributeGroupsName);
			}

			// Has to run after the dictionary above because GetAllAttributesGroupsProperties reads
			// AttributeGroups through it.
			_allAttributeValues = GetAllAttributesGroupsProperties(_dtObjects);
		}

		/// <summary>
		/// Only exact spellings are listed: "Datetime" maps to DateTime, but "DateTime" with a
		/// capital T gives null, as does any unlisted name.
		/// </summary>
		private static Type GetTypeFromAttributDefinition(string definitionType)
		{
			Type type = null;

			switch (definitionType)
			{
				case "String":
					type = typeof(string);
					break;
				case "string":
					type = typeof(string);
					break;
				case "Double":
					type = typeof(double);
					break;
				case "double":
					type = typeof(double);
					break;
				case "Double?":
					type = typeof(double?);
					break;
				case "double?":
					type = typeof(double?);
					break;
				case "Int":
					type = typeof(int);
					break;
				case "int":
					type = typeof(int);
					break;
				case "Int?":
					type = typeof(int?);
					break;
				case "int?":
					type = typeof(int?);
					break;
				case "Long":
					type = typeof(long);
					break;
				case "long":
					type = typeof(long);
					break;
				case "Long?":
					type = typeof(long?);
					break;
				case "long?":
					type = typeof(long?);
					break;
				case "Guid":
					type = typeof(Guid);
					break;
				case "guid":
					type = typeof(Guid);
					break;
				case "Boolean":
					type = typeof(bool);
					break;
				case "boolean":
					type = typeof(bool);
					break;
				case "Datetime":
					type = typeof(DateTime);
					break;
				case "datetime":
					type = typeof(DateTime);
					break;
			}

			return type;
		}

		/// <summary>
		/// Builds the snapshot. Plain properties are copied as they are, while attribute groups are
		/// normalised in place on the object (JObjects converted, listed attributes typed) and then
		/// cloned. Because the snapshot is a clone, later edits to the object's groups do not
		/// change it.
		/// </summary>
		private Dictionary<DtObject, Dictionary<string, object>> GetProperties(IList<DtObject> items)
		{
			_internalAttributeGroups = new Dictionary<string, DtoAttributesGroup>();
			_isChangeableAttributeGroups = new Dictionary<string, DtoAttributesGroup>();
			var retVal = new Dictionary<DtObject, Dictionary<string, object>>();

			foreach (var item in items)
			{
				var properties = new Dictionary<string, object>();
				foreach (var s in PropertyNames)
				{
					var value = GetPropertyValue(item, s);

					if (s != AttributeGroupsName)
					{
						properties.Add(s, value);
					}
					else
					{
						if (value is Dictionary<string, DtoAttributesGroup> dictionary)
						{
							{
								foreach (var groupKvp in dictionary)
								{
									var propertySet = groupKvp.Value;

									var cloned = true;
									// Works on a copy of the entries so replacements can be made
									// at the same index and written back in their original order.
									var list = propertySet.ToList();

									for (var i = 0; i < list.Count; i++)
									{
										var kvp = list[i];
										var definition = kvp.Value as DtoAttributDefinition;

										if (definition == null)
										{
											// Any non-definition entry in a group causes the whole
											// group to be rewritten from the list; a JObject that
											// fails to convert keeps its original entry.
											cloned = false;
											if (kvp.Value is JObject jObject)
											{
												definition = GetAttributDefinitionFromJObject(jObject);

												if (definition != null)
												{
													var entry = new KeyValuePair<string, object>(kvp.Key, definition);
													list.Remove(kvp);
													list.Insert(i, entry);
												}
											}
										}

										if (definition != null)
										{
											if (definition.IsInternal)
											{
												if (!_internalAttributeGroups.ContainsKey(groupKvp.Key))
												{
													_internalAttributeGroups.Add(groupKvp.Key,
														new DtoAttributesGroup());
												}

												var internalGroup = _internalAttributeGroups[groupKvp.Key];
												if (!internalGroup.ContainsKey(kvp.Key))
												{
													internalGroup.Add(kvp.Key, true);
												}
											}

											if (definition.IsChangeable)
											{
												if (!_isChangeableAttributeGroups.ContainsKey(groupKvp.Key))
												{
													_isChangeableAttributeGroups.Add(groupKvp.Key,
														new DtoAttributesGroup());
												}

												var changeableGroup = _isChangeableAttributeGroups[groupKvp.Key];

												if (!changeableGroup.ContainsKey(kvp.Key))
												{
													changeableGroup.Add(kvp.Key, true);
												}
											}

											if (definition.Value != null)
											{
												AttributeValue attributeValue = _changeDefinitionType.FirstOrDefault(
													a => a.AttributeGroup == groupKvp.Key &&
														 a.AttributeName == kvp.Key);

												if (attributeValue != null)
												{
													// Definitions listed in _changeDefinitionType have
													// string values turned into doubles, changing the
													// object's own definition.
													ChangeAttributeValue(definition, attributeValue);
												}
											}
										}
									}

									if (!cloned)
									{
										propertySet.Clear();
										foreach (var s1 in list)
										{
											propertySet.Add(s1.Key, s1.Value);
										}
									}
								}
							}

							var cloneDictionary = CloneAttributeGroups(dictionary);
							if (cloneDictionary != null)
							{
								properties.Add(s, cloneDictionary);
							}
						}
					}
				}

				retVal.Add(item, properties);
			}

			return retVal;
		}

		/// <summary>
		/// Returns null when conversion throws, with the message traced. For double definitions a
		/// string value is parsed with the current culture, so "2.5" becomes 2.5 only where the
		/// decimal separator is a point.
		/// </summary>
		private static DtoAttributDefinition GetAttributDefinitionFromJObject(JObject jObject)
		{
			DtoAttributDefinition definition = null;

			try
			{
				definition = jObject.ToObject<DtoAttributDefinition>();

				if (definition.DataType == typeof(double) && definition.Value != null)
				{
					if (definition.Value is string s && double.TryParse(s, out var aDouble))
					{
						definition.Value = aDouble;
					}
				}
			}
			catch (Exception e)
			{
				Trace.TraceInformation(e.Message);
			}

			return definition;
		}

		/// <summary>
		/// Only string values whose target type is double are converted; unparsable strings stay as
		/// they are.
		/// </summary>
		private void ChangeAttributeValue(DtoAttributDefinition definition, AttributeValue attributeValue)
		{
			if (definition != null)
			{
				if (definition.Value != null)
				{
					var type = definition.Value.GetType();
					if (type == typeof(string) && attributeValue.PropertyType != null && type != attributeValue.PropertyType)
					{
						if (attributeValue.PropertyType == typeof(double))
						{
							if ((double.TryParse((definition.Value as string), out double aDouble)))
							{
								definition.Value = aDouble;
							}
						}

					}
				}
			}
		}

		private object GetPropertyValue(object item, string propertyName)
		{
			object value = null;
			PropertyInfo propInfo = null;

			if (_propertyInfosDictionary.TryGetValue(propertyName, out propInfo))
			{
				value = propInfo.GetValue(item);
			}

			return value;
		}

		/// <summary>
		/// Returns "@" (text), "General" for numbers, or the short date pattern. A null value uses
		/// PropertyType, where a double type gives "General" and a DateTime type gives "@", which
		/// is why ImportBuildingType passes a default DateTime for dates. One named attribute of
		/// the dormerio group is always text.
		/// </summary>
		private string GetNumberFormat(object objectValue, AttributeValue attributeValue)
		{
			if (attributeValue.AttributeGroup == DormerioAttributes)
			{
				if (attributeValue.AttributeName == "fu_bodenklasse")
				{
					return "@";
				}
			}

			var noFormatting = "@";
			if (objectValue != null)
			{
				var type = objectValue.GetType();
				if (IsNumber(type))
				{
					noFormatting = "General";
					return noFormatting;
				}

				if (type == typeof(DateTime))
				{
					if (type == typeof(DateTime) || type == typeof(DateTime?))
					{
						return ShortDatePattern;
					}
				}
			}
			else
			{
				if (attributeValue.PropertyType != null)
				{
					if (IsNumber(attributeValue.PropertyType))
					{
						noFormatting = "General";
					}
				}
			}

			return noFormatting;
		}

		private bool IsNumber(Type type)
		{
			// Only double, long and int, nullable or not, count as numbers; float and decimal do
			// not.
			return type == typeof(double) || type == typeof(double?) ||

				   type == typeof(long) || type == typeof(long?) ||

				   type == typeof(int) || type == typeof(int?);
		}

		/// <summary>
		/// Maps each header column to "group|name", carrying the last non-empty group title forward
		/// across empty title cells. Attributes "x" and "y" under a single title "A" give "A|x" and
		/// "A|y", while a header with no group before it, such as Id, stays unprefixed.
		/// </summary>
		private static ExcelSheetValues GetExcelSheetValues(ConnectorData connectorData)
		{
			var excelSheetValues = new ExcelSheetValues();
			var columnToAttributeName = new Dictionary<int, string>();

			var attributeRow = connectorData.IdRange.Row;
			var idColumn = connectorData.IdRange.Column;

			if (attributeRow > 1)
			{
				var group = connectorData.UsedCellsList
					.Where(r => r.Row == attributeRow - 1 && r.Column >= idColumn)
					.ToList();

				var attributes = connectorData.UsedCellsList
					.Where(r => r.Row == attributeRow && r.Column >= idColumn)
					.ToList();

				string currentGroup = null;

				for (var i = 0; i < attributes.Count; i++)
				{
					var attributeName = attributes[i];
					// Title cells are paired with header cells by list position, so both rows are
					// expected to list cells for the same columns in the same order.
					var groupCell = group[i];

					if (attributeName.Value != null)
					{
						var attributeValue = (string) attributeName.Value;

						var column = attributeName.Column;
						string groupName = null;

						if (groupCell.Value != null)
						{
							groupName = (string) groupCell.Value;
							currentGroup = groupName;
						}
						else
						{
							groupName = currentGroup;
						}

						if (!string.IsNullOrEmpty(groupName))
						{
							attributeValue = groupName + "|" + attributeValue;
						}

						// With connector properties present, only columns whose name matches a
						// SheetValue1 entry, plus "Id", are kept; without them every named column
						// is kept.
						if (connectorData.ConnectorProperties != null)
						{
							if (connectorData.ConnectorProperties.FirstOrDefault(p => p.SheetValue1 == attributeValue) != null || attributeValue == "Id")
							{
								columnToAttributeName.Add(column, attributeValue);
							}
						}
						else
						{
							columnToAttributeName.Add(column, attributeValue);
						}
					}
				}

				var startColumn = connectorData.IdRange.Column;
				// Max throws when no column was kept.
				var endColumn = columnToAttributeName.Keys.Max();
				var startRow = attributeRow - 1;
				var endRow = connectorData.LastIdRow;
				// The area spans from the title row above the headers down to the last id row, and
				// from the id column to the last mapped column.
				var sheetSizes = new SheetSizes {Left = startColumn, Right = endColumn, Top = startRow, Bottom = endRow};

				excelSheetValues.BimPlusArea = sheetSizes;
			}

			excelSheetValues.ColumnToAttributeName = columnToAttributeName;
			return excelSheetValues;
		}

		#endregion

		[DebuggerDisplay("{AttributeGroup} - {AttributeName} : {Value} - {PropertyType}")]
		public class AttributeValue
		{
			/// <summary>
			/// Non-null display texts of the dropdown dictionary; CreateDropDown prefers them over
			/// DropDownList.
			/// </summary>
			private List<string> _dropDownValues;
			public string AttributeGroup;
			public string AttributeName;
			public Type PropertyType;
			private List<string> _dropDownList;
			private Dictionary<object, string> _dropDownDictionary;

			public AttributeValue()
			{
			}

			public AttributeValue(string attributeGroup, string attributeName, Type propertyType)
			{
				AttributeGroup = attributeGroup;
				AttributeName = attributeName;
				PropertyType = propertyType;
			}

			public object Value { get; set; }

			/// <summary>
			/// False when neither the dictionary texts nor the list have entries, or when the base
			/// class creation fails.
			/// </summary>
			public bool CreateDropDown(Range range)
			{
				if (_dropDownValues != null && _dropDownValues.Count > 0)
				{
					return ExcelExporter.CreateDropDown(range, _dropDownValues);
				}

				return _dropDownList != null && _dropDownList.Count > 0 &&
					   ExcelExporter.CreateDropDown(range, _dropDownList);
			}

			public List<string> DropDownList
			{
				get => _dropDownList;
				set => _dropDownList = value;
			}

			public Dictionary<object, string> DropDownDictionary
			{
				get => _dropDownDictionary;
				set
				{
					// Null or empty assignments are ignored, so an existing dictionary is never
					// cleared. If all values are null, the text list stays empty and
					// CreateDropDown falls back to DropDownList.
					if (value == null || value.Count <= 0)
					{
						return;
					}

					_dropDownDictionary = value;
					_dropDownValues = new List<string>();

					var values = new List<string>();
					foreach (var entry in value.Values)
					{
						if (entry != null)
						{
							values.Add(entry);
						}
					}

					if (values.Count > 0)
					{
						_dropDownValues = values;
					}
				}
			}

			public void CreateBooleanDropDownList()
			{
				DropDownList = new List<string>
				{
					ExcelExporter.FalseString,
					ExcelExporter.TrueString
				};
			}

			public Type GetDropDownDictionaryKeyType()
			{
				// Only the first key's type is reported, so a dictionary with mixed key types is
				// treated by its first entry.
				if (_dropDownDictionary != null && _dropDownDictionary.Count > 0)
				{
					return _dropDownDictionary.FirstOrDefault().Key.GetType();
				}

				return typeof(object);
			}

			public object GetValueFromKey(object key)
			{
				// Uses Dictionary key equality on boxed values, so a boxed long 3 does not find an
				// int key 3; unknown keys come back unchanged.
				if (_dropDownDictionary != null && key != null && _dropDownDictionary.ContainsKey(key))
				{
					return _dropDownDictionary[key];
				}

				return key;
			}

			public object GetKeyFromValue(string value)
			{
				if (_dropDownDictionary != null && value != null)
				{
					// Exact, case-sensitive text match that takes the first key with that text; a
					// default pair has a null key, so unmatched text is returned as it is.
					var found = _dropDownDictionary.FirstOrDefault(kvp => kvp.Value == value);
					if (found.Key != null)
					{
						return found.Key;
					}
				}

				return value;
			}
		}
	}
}
