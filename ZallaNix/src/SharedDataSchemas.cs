/*
 * Provides the two extensible storage schemas that hold the shared element data, and hands out
 * per-element entities for them. The first schema has four string-keyed maps (strings, ints,
 * doubles, bools), and the second maps strings to ElementIds. Each schema getter caches its Schema
 * in a static field, looks it up by GUID, and builds and registers it only when the lookup finds
 * nothing. GetDataLists and GetDataIdLists return an element's existing entity, or a blank one for
 * ElementInfoShared to wrap in DMElementInfo.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using ZallaNix.Utilities.Extensions;
using System;

namespace ZallaNix
{
    public class SharedDataSchemas
    {
        // Application ID
        public static Guid ApplicationID = new Guid("B9F39D64-BE26-4F5E-BBED-0A75BB066A44");

        // Data Lists schema
        static readonly Guid schemaDataListsGuid1 = new Guid("1B2B341C-E2AE-4F3F-8201-53F1BE10F5DE");
        /// <summary>
        /// A null value here sends the next call back to Schema.Lookup. That finds the schema again
        /// if it is already registered in the session.
        /// </summary>
        public static Schema schemaDataLists = null;
        public static Schema GetDataListsSchema()
        {
            if (schemaDataLists != null)
            {
                return schemaDataLists;
            }
            // try to find schema from GUID
            schemaDataLists = Schema.Lookup(schemaDataListsGuid1);
            // Schema.Lookup returns null when no schema with this GUID is loaded. Only in that
            // case is the schema built here.
            if (schemaDataLists == null)
            {
                SchemaBuilder schemaBuilder = new SchemaBuilder(schemaDataListsGuid1);
                schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
                schemaBuilder.SetWriteAccessLevel(AccessLevel.Public);
                schemaBuilder.SetVendorId("DorleRa");
                schemaBuilder.SetSchemaName("DMSharedData_DataLists");
                schemaBuilder.SetApplicationGUID(ApplicationID);

                // Add maps
                schemaBuilder.AddMapField("strings", typeof(string), typeof(string));
                schemaBuilder.AddMapField("ints", typeof(string), typeof(Int32));
                FieldBuilder fieldBuilder = schemaBuilder.AddMapField("doubles", typeof(string), typeof(double));
                // Revit requires a spec on double-valued fields, and Custom marks these doubles as
                // unitless.
                fieldBuilder.SetSpec(SpecTypeId.Custom);
                schemaBuilder.AddMapField("bools", typeof(string), typeof(Boolean));
                schemaDataLists = schemaBuilder.Finish();
            }
            return schemaDataLists;
        }

        // Data IDList schema
        static readonly Guid schemaDataIdListsGuid1 = new Guid("7A510B89-F71E-48D4-BC5A-DFD68E0E5002");
        /// <summary>
        /// This is a separate cache from schemaDataLists and is filled the same way, by lookup
        /// first and then by building.
        /// </summary>
        public static Schema schemaDataIdLists = null;
        public static Schema GetDataIdListsSchema()
        {
            if (schemaDataIdLists != null)
            {
                return schemaDataIdLists;
            }
            // try to find schema from GUID
            schemaDataIdLists = Schema.Lookup(schemaDataIdListsGuid1);
            if (schemaDataIdLists == null)
            {
                SchemaBuilder schemaBuilder = new SchemaBuilder(schemaDataIdListsGuid1);
                schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
                schemaBuilder.SetWriteAccessLevel(AccessLevel.Public);
                schemaBuilder.SetVendorId("DorleRa");
                schemaBuilder.SetSchemaName("DMSharedData_DataIdLists");
                schemaBuilder.SetApplicationGUID(ApplicationID);

                //Add Map
                schemaBuilder.AddMapField("ids", typeof(string), typeof(ElementId));
                schemaDataIdLists = schemaBuilder.Finish();
            }
            return schemaDataIdLists;
        }

        // Return an Entity from Element.  If Element does not have Entity, return blank entity
        public static Entity GetDataLists(Element e)
        {
            Schema schema = SharedDataSchemas.GetDataListsSchema();
            // A null or invalid element skips the lookup and goes straight to the blank entity
            // below.
            if (e != null && e.IsValidObject)
            {
                if (schema == null || !schema.IsValidObject)
                {
                    String name = schema.SchemaName;
                }
                // GetEntity gives back an invalid entity when the element holds no data for this
                // schema, and IsValid tells the two cases apart.
                Entity entity = e.GetEntity(schema);
                if (entity.IsValid())
                {
                    return entity;
                }
            }
            // The new entity is empty and belongs to no element until someone passes it to
            // SetEntity. ElementInfoShared does this when it creates settings storage.
            return new Entity(schema);
        }

        // Return an Entity from Element.  If Element does not have Entity, return blank entity
        public static Entity GetDataIdLists(Element e)
        {
            Schema schema = SharedDataSchemas.GetDataIdListsSchema();
            if (e != null && e.IsValidObject)
            {
                if (schema == null || !schema.IsValidObject)
                {
                    String name = schema.SchemaName;
                }
                // This works the same way as GetDataLists, but for the ids map.
                Entity entity = e.GetEntity(schema);
                if (entity.IsValid())
                {
                    return entity;
                }
            }
            return new Entity(schema);
        }

    }
}
