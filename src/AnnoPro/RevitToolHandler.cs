/*
 * Runs named tool calls against the open Revit document and returns each result as a JSON string.
 * A caller fills in ToolName and ToolInput on the handler; when Revit invokes Execute,
 * DispatchTool maps the name to one private tool method. Read-only tools build anonymous objects
 * from collectors or element lookups and serialize them. The two writing tools open their own
 * transactions. Any exception thrown by a tool is turned into an {error} JSON object, so the
 * completion callback always receives a string. GetToolDefinitions lists the same ten names along
 * with JSON input schemas that describe the arguments each tool reads from ToolInput.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace AnnoPro
{
    /// <summary>
    /// IExternalEventHandler implementation.
    /// Executes a single Revit tool call on the main thread (required by the Revit API).
    /// </summary>
    public class RevitToolHandler : IExternalEventHandler
    {
        /// <summary>
        /// Read only when Execute runs, so it must be set before the handler is triggered; a name
        /// the dispatcher does not know produces an "Unknown tool" error rather than an exception.
        /// </summary>
        public string ToolName { get; set; }
        /// <summary>
        /// Each tool reads its own properties from this element with GetProperty, which throws if a
        /// required property is missing; Execute catches that and reports it as an error.
        /// </summary>
        public JsonElement ToolInput { get; set; }
        /// <summary>
        /// Holds the JSON of the most recent call only; each Execute overwrites it, whether the
        /// call succeeded or failed.
        /// </summary>
        public string ToolResult { get; private set; }
        /// <summary>
        /// Invoked at the end of every Execute with the same string stored in ToolResult, including
        /// error results.
        /// </summary>
        public System.Action<string> OnCompleted { get; set; }

        /// <summary>
        /// Revit calls this on its main thread; tool failures are reported as JSON rather than
        /// rethrown, so an exception does not escape into Revit.
        /// </summary>
        public void Execute(UIApplication app)
        {
            try
            {
                // The dispatcher itself returns error JSON when no document is open or the tool
                // name is unknown.
                ToolResult = DispatchTool(app, ToolName, ToolInput);
            }
            catch (System.Exception ex)
            {
                ToolResult = JsonSerializer.Serialize(new { error = ex.Message });
            }
            // Runs after both the success and the failure paths, so a caller waiting on this
            // callback is always answered.
            OnCompleted?.Invoke(ToolResult);
        }

        public string GetName() => "RevitToolHandler";

        // ── Dispatcher ───────────────────────────────────────────────────────
        private static string DispatchTool(UIApplication app, string name, JsonElement input)
        {
            // The document is resolved again on each call, so tools act on whichever document is
            // active at execution time.
            var uiDoc = app.ActiveUIDocument;
            var doc = uiDoc?.Document;

            if (doc == null)
            {
                return JsonSerializer.Serialize(new { error = "No document open." });
            }

            // Each tool receives only what it needs: the document, the application (selection
            // lives on the UI document), or the JSON input as well.
            return name switch
            {
                "get_active_view_info" => GetActiveViewInfo(doc),
                "get_selected_elements" => GetSelectedElements(app),
                "get_elements_by_category" => GetElementsByCategory(doc, input),
                "get_levels" => GetLevels(doc),
                "get_project_info" => GetProjectInfo(doc),
                "get_element_parameters" => GetElementParameters(doc, input),
                "get_walls_info" => GetWallsInfo(doc),
                "get_rooms_info" => GetRoomsInfo(doc),
                "set_parameter_value" => SetParameterValue(doc, input),
                "delete_elements" => DeleteElements(doc, input),
                _ => JsonSerializer.Serialize(new { error = "Unknown tool: " + name })
            };
        }

        // ── Tool implementations ─────────────────────────────────────────────

        private static string GetActiveViewInfo(Document doc)
        {
            // The level is reported only for plan views; for any other view type it serializes as
            // null.
            View view = doc.ActiveView;
            return JsonSerializer.Serialize(new
            {
                name = view.Name,
                type = view.ViewType.ToString(),
                level = (view as ViewPlan)?.GenLevel?.Name,
                scale = view.Scale,
                id = view.Id.Value
            });
        }

        private static string GetSelectedElements(UIApplication app)
        {
            var uiDoc = app.ActiveUIDocument;
            // Reads the live selection of the active UI document at the moment the tool runs.
            var ids = uiDoc.Selection.GetElementIds();
            if (ids.Count == 0)
            {
                // An empty selection returns an empty array with a count of 0, not an error.
                return JsonSerializer.Serialize(new { elements = System.Array.Empty<object>(), count = 0 });
            }

            var results = new List<object>();
            foreach (ElementId id in ids)
            {
                Element el = uiDoc.Document.GetElement(id);
                if (el == null)
                {
                    // Ids whose element no longer resolves are skipped, so count can be lower than
                    // the number of selected ids.
                    continue;
                }

                results.Add(new
                {
                    id = id.Value,
                    name = el.Name,
                    category = el.Category?.Name,
                    type = uiDoc.Document.GetElement(el.GetTypeId())?.Name
                });
            }
            return JsonSerializer.Serialize(new { elements = results, count = results.Count });
        }

        private static string GetElementsByCategory(Document doc, JsonElement input)
        {
            // The category is matched by its display name in this document, not by an enum name.
            string categoryName = input.GetProperty("category").GetString();

            // Find matching BuiltInCategory
            BuiltInCategory bic = System.Enum.GetValues(typeof(BuiltInCategory))
                .Cast<BuiltInCategory>()
                .FirstOrDefault(b =>
                {
                    // Every BuiltInCategory value is tried in order, and the first whose category
                    // name matches case-insensitively wins; values that GetCategory rejects by
                    // throwing count as non-matches.
                    try { return Category.GetCategory(doc, b)?.Name?.Equals(categoryName, System.StringComparison.OrdinalIgnoreCase) == true; }
                    catch { return false; }
                });

            // FirstOrDefault yields the default enum value when nothing matched, and this check
            // treats that as not found.
            if (bic == default(BuiltInCategory))
            {
                return JsonSerializer.Serialize(new { error = "Category '" + categoryName + "' not found." });
            }

            // Only instances are collected, capped at the first 100, so count reports the number
            // returned, not the total in the model.
            var elements = new FilteredElementCollector(doc)
                .OfCategory(bic)
                .WhereElementIsNotElementType()
                .Take(100)
                .Select(e =>
                {
                    // Elements without a level give a null level name instead of a lookup on an
                    // invalid id.
                    var levelId = e.LevelId;
                    return new
                    {
                        id = e.Id.Value,
                        name = e.Name,
                        type = doc.GetElement(e.GetTypeId())?.Name,
                        level = levelId != null && levelId != ElementId.InvalidElementId
                               ? doc.GetElement(levelId)?.Name : null
                    };
                })
                .ToList();

            return JsonSerializer.Serialize(new { category = categoryName, count = elements.Count, elements });
        }

        private static string GetLevels(Document doc)
        {
            // Levels are sorted by ascending elevation. Internal elevations are in feet, and
            // 0.3048 converts them to meters: 10 ft becomes 3.048 m.
            var levels = new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .Select(l => new
                {
                    id = l.Id.Value,
                    name = l.Name,
                    elevation_internal = System.Math.Round(l.Elevation, 4),
                    elevation_meters = System.Math.Round(l.Elevation * 0.3048, 3)
                })
                .ToList();

            return JsonSerializer.Serialize(new { count = levels.Count, levels });
        }

        private static string GetProjectInfo(Document doc)
        {
            // Each field uses null-conditional access, so a missing ProjectInformation serializes
            // as nulls instead of throwing.
            ProjectInfo pi = doc.ProjectInformation;
            return JsonSerializer.Serialize(new
            {
                name = pi?.Name,
                number = pi?.Number,
                address = pi?.Address,
                building_name = pi?.BuildingName,
                organization = pi?.Author,
                file_path = doc.PathName,
                unit_system = doc.DisplayUnitSystem.ToString()
            });
        }

        private static string GetElementParameters(Document doc, JsonElement input)
        {
            // GetInt64 throws when element_id is missing or not an integer; Execute turns that
            // into an error result.
            long idVal = input.GetProperty("element_id").GetInt64();
            Element el = doc.GetElement(new ElementId(idVal));
            if (el == null)
            {
                return JsonSerializer.Serialize(new { error = $"Element {idVal} not found." });
            }

            var parameters = new List<object>();
            foreach (Parameter p in el.Parameters)
            {
                // Parameters with no value are left out of the list and out of parameter_count.
                if (!p.HasValue)
                {
                    continue;
                }

                // Values become strings by storage type. Doubles are rounded to 6 places and
                // formatted with the invariant culture so the decimal separator is always a point,
                // ElementIds are written as their numeric value, and any other storage type gives
                // null and is skipped.
                string value = p.StorageType switch
                {
                    StorageType.String => p.AsString(),
                    StorageType.Integer => p.AsInteger().ToString(),
                    StorageType.Double => System.Math.Round(p.AsDouble(), 6).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    StorageType.ElementId => p.AsElementId().Value.ToString(),
                    _ => null
                };

                if (value != null)
                {
                    parameters.Add(new
                    {
                        name = p.Definition.Name,
                        value,
                        is_read_only = p.IsReadOnly,
                        storage_type = p.StorageType.ToString()
                    });
                }
            }

            return JsonSerializer.Serialize(new
            {
                element_id = el.Id.Value,
                name = el.Name,
                category = el.Category?.Name,
                parameter_count = parameters.Count,
                parameters
            });
        }

        private static string GetWallsInfo(Document doc)
        {
            // Passing the active view's id restricts the collector to walls in that view, and only
            // the first 50 are taken.
            var walls = new FilteredElementCollector(doc, doc.ActiveView.Id)
                .OfClass(typeof(Wall))
                .Cast<Wall>()
                .Take(50)
                .Select(w =>
                {
                    // Walls whose location is not a curve report a length of 0.
                    var locCurve = (w.Location as LocationCurve)?.Curve;
                    // Widths are in internal feet, so 304.8 gives millimeters: 0.5 ft becomes
                    // 152.4 mm.
                    return new
                    {
                        id = w.Id.Value,
                        type = doc.GetElement(w.GetTypeId())?.Name,
                        width_internal = System.Math.Round(w.Width, 4),
                        width_mm = System.Math.Round(w.Width * 304.8, 1),
                        length_internal = System.Math.Round(locCurve?.Length ?? 0, 4),
                        length_meters = System.Math.Round((locCurve?.Length ?? 0) * 0.3048, 3),
                        level = doc.GetElement(w.LevelId)?.Name
                    };
                })
                .ToList();

            return JsonSerializer.Serialize(new { count = walls.Count, walls });
        }

        private static string GetRoomsInfo(Document doc)
        {
            // The Area > 0 filter runs before Take, so up to 100 rooms with a nonzero area are
            // returned. The 0.092903 factor converts square feet to square meters: 100 sq ft
            // becomes 9.29 sq m.
            var rooms = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType()
                .Cast<Autodesk.Revit.DB.Architecture.Room>()
                .Where(r => r.Area > 0)
                .Take(100)
                .Select(r => new
                {
                    id = r.Id.Value,
                    name = r.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString(),
                    number = r.get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString(),
                    area_sq_ft = System.Math.Round(r.Area, 2),
                    area_sq_m = System.Math.Round(r.Area * 0.092903, 2),
                    level = doc.GetElement(r.LevelId)?.Name
                })
                .ToList();

            return JsonSerializer.Serialize(new { count = rooms.Count, rooms });
        }

        private static string SetParameterValue(Document doc, JsonElement input)
        {
            // All three inputs are read before any model access, so a missing property fails
            // before a transaction is opened.
            long elId = input.GetProperty("element_id").GetInt64();
            string paramName = input.GetProperty("parameter_name").GetString();
            string value = input.GetProperty("value").GetString();

            Element el = doc.GetElement(new ElementId(elId));
            if (el == null)
            {
                return JsonSerializer.Serialize(new { error = $"Element {elId} not found." });
            }

            // LookupParameter finds a parameter by its name on the instance only.
            Parameter p = el.LookupParameter(paramName);
            if (p == null)
            {
                return JsonSerializer.Serialize(new { error = $"Parameter '{paramName}' not found on element {elId}." });
            }

            // The not-found and read-only checks return before any transaction exists, so nothing
            // has to be rolled back on these paths.
            if (p.IsReadOnly)
            {
                return JsonSerializer.Serialize(new { error = "Parameter '" + paramName + "' is read-only." });
            }

            // Revit requires an open transaction to change a parameter; the using declaration
            // disposes it when the method returns.
            using var t = new Transaction(doc, "AI: Set " + paramName);
            t.Start();

            // String parameters take the value as is; integer and double values must parse, and
            // doubles (with a decimal point, whatever the machine's culture) are set in internal
            // units. ElementId parameters always fail.
            bool success = p.StorageType switch
            {
                StorageType.String => p.Set(value),
                StorageType.Integer => int.TryParse(value, out int intVal) && p.Set(intVal),
                StorageType.Double => double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double dblVal) && p.Set(dblVal),
                _ => false
            };

            // Commits only when parsing and Set both succeeded; otherwise the rollback leaves the
            // model unchanged.
            if (success)
            {
                t.Commit();
                return JsonSerializer.Serialize(new { success = true, message = "Set " + paramName + " = " + value });
            }

            t.RollBack();
            return JsonSerializer.Serialize(new { error = "Failed to set parameter value." });
        }

        private static string DeleteElements(Document doc, JsonElement input)
        {
            // Each array item must be an integer; a non-integer item throws before the transaction
            // starts.
            List<ElementId> ids = input.GetProperty("element_ids")
                .EnumerateArray()
                .Select(e => new ElementId(e.GetInt64()))
                .ToList();

            // An empty array is rejected up front so that an empty transaction is never committed.
            if (ids.Count == 0)
            {
                return JsonSerializer.Serialize(new { error = "No element IDs provided." });
            }

            // All deletions share one transaction, so they are committed together as a single
            // change in the model.
            using var t = new Transaction(doc, "AI: Delete elements");
            t.Start();
            int deleted = 0;
            foreach (ElementId id in ids)
            {
                // A failed deletion is swallowed and not counted, so deleted_count counts the
                // requested ids whose Delete call did not throw; success is true even when that
                // count is 0.
                try
                {
                    doc.Delete(id);
                    deleted++;
                }
                catch { }
            }
            // The commit runs regardless of how many deletions failed, keeping the ones that
            // succeeded.
            t.Commit();

            return JsonSerializer.Serialize(new { success = true, deleted_count = deleted });
        }

        // ── Tool definitions ─────────────────────────────────────────────────
        public static List<ToolDefinition> GetToolDefinitions() => new()
        {
            MakeTool("get_active_view_info",
                "Returns the name, type, level, scale and ID of the active Revit view.",
                "{}"),

            MakeTool("get_selected_elements",
                "Returns information about currently selected elements in the Revit model (name, category, type).",
                "{}"),

            MakeTool("get_elements_by_category",
                "Lists up to 100 elements of a given Revit category in the document.",
                @"{""type"":""object"",""properties"":{""category"":{""type"":""string"",""description"":""The Revit category name, e.g. 'Walls', 'Doors', 'Windows', 'Floors', 'Rooms'.""}},""required"":[""category""]}"),

            MakeTool("get_levels",
                "Returns all levels in the project with their names and elevations.", "{}"),

            MakeTool("get_project_info",
                "Returns basic project information: name, number, address, file path, unit system.",
                "{}"),

            MakeTool("get_element_parameters",
                "Returns all parameters and their values for a specific element by its ID.",
                @"{""type"":""object"",""properties"":{""element_id"":{""type"":""integer"",""description"":""The Revit element ID.""}},""required"":[""element_id""]}"),

            MakeTool("get_walls_info",
                "Returns information about walls in the active view: type, width, length, level. Limited to 50.",
                "{}"),

            MakeTool("get_rooms_info",
                "Returns information about all placed rooms: name, number, area, level. Limited to 100.",
                "{}"),

            MakeTool("set_parameter_value",
                "Sets a writable parameter value on a specific element. Use with caution.",
                @"{""type"":""object"",""properties"":{""element_id"":{""type"":""integer"",""description"":""The element ID.""},""parameter_name"":{""type"":""string"",""description"":""The parameter name.""},""value"":{""type"":""string"",""description"":""The new value as a string.""}},""required"":[""element_id"",""parameter_name"",""value""]}"),

            MakeTool("delete_elements",
                "Deletes elements from the model by their IDs. Use with extreme caution — this is irreversible.",
                @"{""type"":""object"",""properties"":{""element_ids"":{""type"":""array"",""items"":{""type"":""integer""},""description"":""Array of element IDs to delete.""}},""required"":[""element_ids""]}"),
        };

        /// <summary>
        /// Builds the descriptor for one tool from its name, description and JSON schema text.
        /// </summary>
        private static ToolDefinition MakeTool(string name, string description, string schemaJson)
        {
            // A schema without the substring "properties", such as "{}", is replaced with an empty
            // object schema, so every tool advertises an object-typed input.
            return new ToolDefinition
            {
                Name = name,
                Description = description,
                InputSchema = JsonSerializer.Deserialize<JsonElement>(
                    schemaJson.Contains("properties") ? schemaJson : "{\"type\":\"object\",\"properties\":{}}")
            };
        }
    }
}
