/*
 * Converts every item in a legacy object store into current types and writes the results back
 * through an object store opened on the same source connection string. Update registers
 * serialization schemas, loads a user SID map and a page-id-to-GUID map into static dictionaries,
 * and runs SQL scripts around the item loop. Legacy items are read by an ObjectStore462.Context
 * created in a separate AppDomain, so the old classes load from the old site's bin folder. Each
 * item from ItemReader is dispatched on its schema name, rebuilt by reflective field copying
 * (CopyFields), and saved or deleted through its own session. MigratingInstance handlers let
 * CopyFields replace a value, rename its target field or drop it where the old and new types
 * differ.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Web.Security;
using EPiServer.BaseLibrary;
using EPiServer.BaseLibrary.Serialization;
using EPiServer.Configuration;
using EPiServer.Core;
using EPiServer.Implementation;
using EPiServer.Implementation.Serialization;
using EPiServer.Log.Analyzer;
using EPiServer.Migration.ObjectStoreCommon;
using EPiServer.Wsrp.Consumer.Driver;
using EPiServer.Wsrp.Producer.Driver;
using EPiServer.Wsrp.V1.Types;
using EPiServer.XForms;
using EPiServer.XForms.Util;

namespace EPiServer.Migration
{
	/// <summary>
	/// Updates the object store depending on what version should be migrated from.
	/// </summary>
	public class ObjectStoreHandler
	{
		/// <summary>
		/// Maps a user SID to a user name. InitUsers fills it and GetUserNameFromSid reads it. It
		/// is static, so every call in one Update shares it, and Update replaces it with an empty
		/// map at the end.
		/// </summary>
		private static Dictionary<int, string> _users = new Dictionary<int, string>();
		/// <summary>
		/// Maps a legacy page id to the page GUID. ReadPageMap fills it and MigrateXFormDataPageId
		/// reads it while CopyFields runs. A page id that is not in the map makes that handler
		/// cancel the field.
		/// </summary>
		private static Dictionary<int, Guid> _pages = new Dictionary<int, Guid>();

		/// <summary>
		/// Minimal IItem that only carries an id and a name. It lets a ServiceDescriptionItem be
		/// built from the source id and item name without loading anything else.
		/// </summary>
		private class InternalItem : IItem
		{
			private object _id;
			private string _name;

			public InternalItem(object id, string name)
			{
				_id = id;
				_name = name;
			}

			public object Id
			{
				get { return _id; }
			}

			public string Name
			{
				get { return _name; }
			}
		}

		/// <summary>
		/// Updates the object store.
		/// </summary>
		/// <param name="ctx"></param>
		public static void Update(MigrationContext ctx)
		{
			// The Oracle flag and connection string come from the source configuration. They are
			// used both by the legacy reading context and by the object store that receives the
			// converted items.
			string connectionString = ctx.ConfigurationHandler.SourceConfig.ConnectionString;
			bool isOracle = ctx.ConfigurationHandler.SourceConfig.IsOracle;

			// setup basic EPiServer facilities
			SetupBaseLibrary(connectionString, isOracle);
			// Installs a new default Settings instance before any item is converted.
			EPiServer.Configuration.Settings.Instance = new EPiServer.Configuration.Settings();

			// necessary in order to migrate files properly
			InitUsers();
			// Both maps must be loaded before the item loop. CopyFields calls the XFormData
			// handler, which looks up _pages, and the XForm branch resolves SIDs through _users.
			ReadPageMap();

			// Indexes are dropped and a temporary copy of the schema table is created before the
			// loop, and DropSchemas runs only after that. The temporary copy is removed at
			// the end of Update, after every item has been processed.
			DropIndexes();
			CopyTblSchema();

			//start source object store in another app domain so we can use the proper classes from object stores for versions < 5
			Assembly context462Assembly = typeof (ObjectStore462.Context).Assembly;

			// The arguments are: friendly name "462", the current evidence, the EPiServer 4 site
			// path as the application base, "bin" as the relative search path, and shadow copying
			// turned on. Assemblies resolved in this domain therefore come from the old site's bin
			// folder.
			AppDomain siteDomain = AppDomain.CreateDomain
				(
				"462",
				AppDomain.CurrentDomain.Evidence,
				ctx.EPiServer4SitePath,
				"bin",
				true
				);

			// Loads the legacy context assembly into the new domain by its assembly name.
			siteDomain.Load(context462Assembly.GetName());

			// Creates the legacy Context inside siteDomain by calling its public constructor with
			// the connection string and the Oracle flag. Every later GetItemFields call reads
			// through this instance.
			ObjectStore462.Context context462 =
				(ObjectStore462.Context) siteDomain.CreateInstanceAndUnwrap
				          	(
				          		context462Assembly.FullName,
				          		"EPiServer.Migration.ObjectStore462.Context",
				          		false,
				          		BindingFlags.Public | BindingFlags.Instance,
				          		null,
				          		new object[] {connectionString, isOracle},
				          		null,
				          		new object[0],
				          		AppDomain.CurrentDomain.Evidence
				          		);

			// wire up delegates that handles migration of instances for field names that doesn't follow
			// default convention that object store type name equals EPiServer namespace or such.
			MigratingInstance += MigratePageReference;
			// Both handlers return at once if args.Handled is already set, so the order of
			// subscription decides which one wins when both could match. Each handler only acts on
			// its own case. The handlers are static, so they receive every CopyFields call,
			// including nested ones.
			MigratingInstance += MigrateXFormDataPageId;

			//read everything in object store (!), covert and save into media source
			using (ItemReader ir = new ItemReader(connectionString))
			{
				// ItemCount is used only for the progress percentage. With zero items the loop
				// body never runs, so nothing is divided.
				int total = ir.ItemCount; //number of items
				int completed = 0;
				// Remembers the unknown schema names already reported, so the warning for each
				// name is logged once while every item of that schema is still deleted.
				List<string> missingSchemas = new List<string>();

				DropSchemas();

				// Each item gets its own session, created inside the try and closed in the
				// finally, even when the item throws.
				while (ir.Read())
				{
					ISession session = null;
					try
					{
						try
						{
							// The "oracle" session name matches the OracleObjectStore registered
							// in SetupBaseLibrary.
							session = context462.IsOracle ? Context.Current.Repository.CreateSession("oracle") : Context.Current.Repository.CreateSession();

							// The check reads completed before incrementing it, so progress is
							// logged when processing items 1, 101, 201 and so on. With total 250
							// the log shows 0.4 %, 40.4 % and 80.4 %, because the already
							// incremented count is printed.
							if (completed++%100 == 0)
							{
								ctx.Log.Write(LogLevel.Information, "{0} % completed, {1}({2})",
								              Math.Round((double) completed/total*100, 2, MidpointRounding.ToEven),
								              completed, total);
							}

							ItemInfo itemInfo = ir.GetItemInfo();

							object sourceId = itemInfo.Id;

							//we cant use an old int as an id for content3 content guids 
							try
							{
								// A string id in GUID format becomes a Guid. Any other id makes
								// the cast or the Guid constructor throw: an int id gives an
								// invalid cast, and a non-GUID string gives a format error. The
								// exception is swallowed and sourceId keeps the original value.
								sourceId = new Guid((string) itemInfo.Id);
							}
							catch (Exception)
							{
							}


							// Known schema names are converted below. Any other name goes to the
							// default branch, which first lets external handlers take the item.
							switch (itemInfo.SchemaName)
							{
								case "DefaultItem":
									// DefaultItem needs no field read. Only the id and name from
									// ItemInfo are carried over.
									DefaultItem defaultItem = new DefaultItem(sourceId, itemInfo.Name);
									session.Save(defaultItem);
									break;

								case "FileItem":
									#region FileItem
									// CreateInstance is used because it also finds a non-public
									// parameterless constructor.
									EPiServer.Web.Hosting.Versioning.Store.FileItem newFileItem =
										CreateInstance<EPiServer.Web.Hosting.Versioning.Store.FileItem>();
									ItemFields fileItem;
									// A false result means the field read failed but the session
									// could load the item. The item is then left as it is and not
									// saved again.
									if (!TryReadItemFields(sourceId, null, context462, session, out fileItem))
										break;
									newFileItem.Id = sourceId;
									newFileItem.Name = itemInfo.Name;
									// Only the listed scalar fields are copied. The revisions are
									// rebuilt separately below, because they need new FileRevision
									// instances rather than the legacy objects.
									CopyFields(fileItem.Item, newFileItem, new string[]
									                                       	{
									                                       		"_created",
									                                       		"_createdBy",
									                                       		"_versionCounter",
									                                       		"_changed",
									                                       		"_changedBy",
									                                       		"_pendingIndexing"
									                                       	}, ctx);

									#region DefaultRevision

									// A legacy revision object, if present. Its fields are copied
									// by name into a new FileRevision, which recurses through
									// CopyFields.
									object defaultRevision = fileItem.Fields["_defaultRevision"];

									if (defaultRevision != null)
									{
										EPiServer.Web.Hosting.Versioning.Store.FileRevision newDefaultRevision =
											CreateInstance<EPiServer.Web.Hosting.Versioning.Store.FileRevision>();
										CopyFields(defaultRevision, newDefaultRevision, ctx);
										newFileItem.DefaultRevision = newDefaultRevision;
									}

									#endregion

									#region CheckedoutRevision

									object checkedoutRevision = fileItem.Fields["_checkedoutRevision"];
									if (checkedoutRevision != null)
									{
										EPiServer.Web.Hosting.Versioning.Store.FileRevision newCheckedoutRevision =
											CreateInstance<EPiServer.Web.Hosting.Versioning.Store.FileRevision>();
										CopyFields(checkedoutRevision, newCheckedoutRevision, ctx);
										newFileItem.CheckedoutRevision = newCheckedoutRevision;
									}

									#endregion

									// A file with neither revision gets a new default revision. It
									// is named "1", has a new random GUID and an empty summary,
									// and copies Created and CreatedBy from the file so the file
									// stays readable.
									if (newFileItem.DefaultRevision == null && newFileItem.CheckedoutRevision == null)
									{
										ctx.Log.Write(LogLevel.Warning,
										              string.Format("No revision found for file {0}, creating default revision",
										                            newFileItem.Name));
										//handle    media files without revisions
										EPiServer.Web.Hosting.Versioning.Store.FileRevision defaultRevisionItem =
											CreateInstance<EPiServer.Web.Hosting.Versioning.Store.FileRevision>();
										defaultRevisionItem.Created = newFileItem.Created;
										defaultRevisionItem.CreatedBy = newFileItem.CreatedBy;
										defaultRevisionItem.Id = Guid.NewGuid();
										defaultRevisionItem.Name = "1";
										defaultRevisionItem.Summary = new Hashtable();
										newFileItem.DefaultRevision = defaultRevisionItem;
									}

									//save and we are done converting this one
									session.Save(newFileItem);
									break;

								#endregion FileItem

								case "EPiServer.XForms.XForm":
									#region XForm
									XForm newXForm = new XForm();

									ItemFields xForm;
									if (!TryReadItemFields(sourceId, null, context462, session, out xForm))
										break;
									// The _id, _createdBy, _changedBy and _document fields are not
									// in this list. They are set explicitly below, because their
									// types differ between the old and new XForm.
									CopyFields(xForm.Item, newXForm, new string[]
									                                 	{
									                                 		"_formName",
									                                 		"_created",
									                                 		"_changed",
									                                 		"_responsePageId",
									                                 		"_allowMultiplePost",
									                                 		"_allowAnonymousPost",
									                                 		"_customUrl",
									                                 		"_mailTo",
									                                 		"_mailFrom",
									                                 		"_mailSubject"
									                                 	}, ctx);

									// The cast assumes the legacy _id field holds a boxed Guid;
									// any other value throws and stops the migration through the
									// outer catch.
									newXForm.Id = (Guid)xForm.Fields["_id"];

									// The legacy form stores users as integer SIDs. An unknown SID
									// is logged and its number is stored as the user name, for
									// example "42".
									newXForm.CreatedBy = GetUserNameFromSid((int)xForm.Fields["_createdBy"]);
									newXForm.ChangedBy = GetUserNameFromSid((int)xForm.Fields["_changedBy"]);

									newXForm.Document = new SerializableXmlDocument();
									object xml = xForm.Fields["_document"];
									if (xml != null)
									{
										// OuterXml is read by reflection, so this works with
										// whatever document type the legacy assembly used, as long
										// as it exposes a string OuterXml property. The text is
										// then reparsed into a SerializableXmlDocument.
										PropertyInfo outerXmlProp = xml.GetType().GetProperty("OuterXml");
										MethodInfo outerXmlGetMethod = outerXmlProp.GetGetMethod();
										string xmlString = (string) outerXmlGetMethod.Invoke(xml, null);
										newXForm.Document.LoadXml(xmlString);
										session.Save(newXForm);
									}
									else
									{
										ctx.Log.Write(LogLevel.Warning,
										              string.Format("Found XForm with name {0} and id {1} that misses document. Dropping XForm.",
										              newXForm.FormName, ((Guid) newXForm.Id).ToString()));
										// The delete uses the original ItemInfo id, not the
										// converted sourceId.
										session.Delete(itemInfo.Id);
									}

									break;

								#endregion XForm

								case "EPiServer.XForms.XFormData":
									#region XFormData

									ItemFields xFormData;
									if (!TryReadItemFields(sourceId, null, context462, session, out xFormData))
										break;
									// While copying _pageId, MigrateXFormDataPageId either writes
									// the mapped GUID into _pageGuid or cancels the field. When
									// the page is missing, PageGuid therefore stays Guid.Empty.
									// _data is not in this list and is converted below.
									XFormData newXFormData = UpgradeItem<XFormData>(xFormData, session, new string[]
									                                                                    	{
									                                                                    		"_id",
									                                                                    		"_formId",
									                                                                    		"_pageId",
									                                                                    		"_userName",
									                                                                    		"_datePosted",
									                                                                    		"_channelOptions",
									                                                                    		"_mailTo",
									                                                                    		"_mailFrom",
									                                                                    		"_mailSubject",
									                                                                    		"_customUrl"
									                                                                    	}, ctx);
									// An empty PageGuid means no page matched the old page id, or
									// the data had no page at all. The submission is deleted
									// instead of saved.
									if (newXFormData.PageGuid == Guid.Empty)
									{
										// XForm data's page, XForm is either of Data or Control type stored in the common root
										// remove
										session.Delete(itemInfo.Id);
									}
									else
									{
										// The posted data document is converted the same way as
										// the XForm document, through its OuterXml text.
										object xmlData = xFormData.Fields["_data"];
										newXFormData.Data = new SerializableXmlDocument();
                                        PropertyInfo outerXmlProp = xmlData.GetType().GetProperty("OuterXml");
                                        MethodInfo outerXmlGetMethod = outerXmlProp.GetGetMethod();
                                        string xmlString = (string)outerXmlGetMethod.Invoke(xmlData, null);
										newXFormData.Data.LoadXml(xmlString);
										session.Save(newXFormData);
									}

									// no further copy logic needed
									break;

								#endregion XFormData

								case "ServiceDescriptionItem":
									#region ServiceDescriptionItem
									ServiceDescriptionItem serviceItem =
										new ServiceDescriptionItem(new InternalItem(sourceId, itemInfo.Name));
									ItemFields serviceData;
									if (!TryReadItemFields(sourceId, null, context462, session, out serviceData))
										break;
									// Rebuilds the WSRP service description from the legacy
									// _serviceDescription field as new typed objects.
									serviceItem.ServiceDescription = SetServiceDescription(ctx, serviceData);
									session.Save(serviceItem);
									break;
								#endregion

								case "EPiServer.WebParts.Admin.WebPartRegistrationData":
									#region WebPartRegistrationData
									EPiServer.WebParts.UI.Admin.WebPartRegistrationData data =
										new EPiServer.WebParts.UI.Admin.WebPartRegistrationData();
									// This read uses the explicit legacy type name and has no
									// session fallback, so a failure here reaches the outer catch
									// and is rethrown.
									ItemFields dataItem = context462.GetItemFields(sourceId, "EPiServer.WebParts.Admin.WebPartRegistrationData, EPiServer.WebParts");

									// The dictionary overload assigns values to target fields of
									// the same name without conversion and without raising
									// MigratingInstance.
									CopyFields(dataItem.Fields, data);

									session.Save(data);
									break;
								#endregion

								case "EPiServer.WebParts.Admin.WebPartRegistrationParameter":
									#region WebPartRegistrationParameter
									EPiServer.WebParts.UI.Admin.WebPartRegistrationParameter param =
										new EPiServer.WebParts.UI.Admin.WebPartRegistrationParameter();
									ItemFields paramItem = context462.GetItemFields(sourceId, "EPiServer.WebParts.Admin.WebPartRegistrationParameter, EPiServer.WebParts");

									CopyFields(paramItem.Fields, param);

									session.Save(param);
									break;
								#endregion

								case "DefaultProducer":
									#region DefaultProducer
									DefaultProducer producer = new DefaultProducer(sourceId);
									ItemFields producerData;
									if (!TryReadItemFields(sourceId, null, context462, session, out producerData))
										break;
									// Only the id, description and URL fields are copied here. The
									// service description needs type conversion and is built just
									// below.
									CopyFields(producerData.Item, producer, new string[]
									                                        	{
									                                        		"_producerId",
									                                        		"_description",
									                                        		"_registrationUrl",
									                                        		"_serviceDescriptionUrl",
									                                        		"_markupUrl",
									                                        		"_portletManagementUrl"
									                                        	}, ctx);

									producer.ServiceDescription = SetServiceDescription(ctx, producerData);
									// Ensure offered portlets are added
									PortletDescription[] offeredPortlets = producer.ServiceDescription.offeredPortlets;
									// Each offered portlet is also registered on the producer
									// itself, not only stored in its ServiceDescription.
									if (offeredPortlets != null && offeredPortlets.Length > 0)
									{
										foreach (
											PortletDescription portlet in offeredPortlets)
										{
											producer.AddPortletDescription(portlet);
										}
									}
									session.Save(producer);
									break;

								#endregion DefaultProducer


								case "EPiServer.Log.Analyzer.PageSpan":
									#region PageSpan

									ItemFields pageSpan;
									if (!TryReadItemFields(sourceId, null, context462, session, out pageSpan))
										break;
									// The constructor arguments are placeholders. CopyFields then
									// overwrites the listed fields with the legacy values.
									PageSpan newPageSpan = new PageSpan("", DateTime.Now, IntervalType.Minute);
									CopyFields(pageSpan.Item, newPageSpan, new string[]
									                                       	{
									                                       		"_hits",
									                                       		"_start",
									                                       		"_stop",
									                                       		"_interval",
									                                       		"_isCaluculated",
									                                       		"_rest"
									                                       	}, ctx);

									// The same legacy item supplies _root and _id to a new
									// container, and the span built above becomes its only entry.
									// What gets saved is the container, not the span.
									PageSpanContainer pageSpanContainer = new PageSpanContainer("");
									CopyFields(pageSpan.Item, pageSpanContainer, new string[]
									                                             	{
									                                             		"_root",
									                                             		"_id"
									                                             	}, ctx);

									pageSpanContainer.Add(newPageSpan);

									session.Save(pageSpanContainer);
									break;

								#endregion PageSpan

								case "FileRevision":
									#region FileRevision

									ItemFields fileRevision;
									if (!TryReadItemFields(sourceId, null, context462, session, out fileRevision))
										break;
									// No field list is passed, so every field of the legacy
									// revision is copied by name.
									UpgradeItem<EPiServer.Web.Hosting.Versioning.Store.FileRevision>(fileRevision, session, ctx);
									break;

								#endregion FileRevision

								case "DirectoryItem":
									#region DirectoryItem

									ItemFields directoryItem;
									if (!TryReadItemFields(sourceId, null, context462, session, out directoryItem))
										break;
									// Copies every field of the legacy directory item by name and
									// saves the result.
									UpgradeItem<EPiServer.Web.Hosting.Versioning.Store.DirectoryItem>(directoryItem, session, ctx);
									break;

								#endregion DirectoryItem

								case "DestinationInfo":
									#region DestinationInfo

									ItemFields destinationInfo;
									if (!TryReadItemFields(sourceId, null, context462, session, out destinationInfo))
										break;
									// Copies every field of the legacy destination info by name
									// and saves the result.
									UpgradeItem<EPiServer.Enterprise.Mirroring.DestinationInfo>(destinationInfo, session, ctx);
									break;

								#endregion DestinationInfo

								case "MirrorLookupInfo":
									#region MirrorLookupInfo

									ItemFields mirrorLookupInfo;
									if (!TryReadItemFields(sourceId, null, context462, session, out mirrorLookupInfo))
										break;
									// Copies every field of the legacy lookup info by name and
									// saves the result.
									UpgradeItem<EPiServer.Enterprise.Mirroring.MirrorLookupInfo>(mirrorLookupInfo, session, ctx);
									break;

								#endregion MirrorLookupInfo

								case "MirroringInfo":
									#region MirroringInfo

									// A plain read is tried first, then a read with the explicit
									// old type name, and last a session load. Only when all three
									// fail is the warning logged. The inner break skips
									// UpgradeItem either way.
									ItemFields mirroringInfo = null;
									try
									{
										mirroringInfo = context462.GetItemFields(sourceId);
									}
									catch
									{
										try
										{
											mirroringInfo = context462.GetItemFields(sourceId,
											                                         "EPiServer.Enterprise.Mirroring.MirroringInfo,EPiServer.Enterprise");
										}
										catch (Exception)
										{
											try
											{
												session.Load(sourceId);
											}
											catch (Exception)
											{
												ctx.Log.Write(LogLevel.Warning,
												              "Do not know how to handle schema 'MiroringInfo'. Items of this schema will not be migrated.");
											}
											break;
										}
									}
									UpgradeItem<EPiServer.Enterprise.Mirroring.MirroringInfo>(mirroringInfo, session, ctx);
									break;

								#endregion MirroringInfo

								// Items of this schema are neither saved nor deleted, so they stay
								// in the store unchanged.
								case "DefaultClientPage":
									#region DefaultClientPage

									// At the very moment we cannot do anything for this type; skip
									break;

								#endregion DefaultClientPage

								default:
									#region Unknown schema

									// Attaching the legacy context lets event handlers read the
									// source fields of this item themselves.
									itemInfo.Context462 = context462;

									MigrationEventArgs e = new MigrationEventArgs(ctx);

									// A handler that converts the item sets MigrationHandled.
									// Otherwise the item is treated as unknown.
									ctx.Events.Fire_WhenCustomObjectDetected(session, itemInfo, e);

									if (!e.MigrationHandled)
									{
										if (missingSchemas.Contains(itemInfo.SchemaName) == false)
										{
											ctx.Log.Write(LogLevel.Warning,
											              "Do not know how to handle schema '" + itemInfo.SchemaName +
											              "'. All items of this schema will be removed.");
											missingSchemas.Add(itemInfo.SchemaName);
										}
										// Every item of an unhandled schema is deleted, not just
										// the first one reported.
										session.Delete(itemInfo.Id);
									}
									break;

									#endregion Unknown schema
							}
						}
						catch (Exception exc)
						{
							// The full exception text is logged and then rethrown, which ends the
							// whole Update; the finally still closes the session for this item.
							ctx.Log.Write(LogLevel.Error,
							              "An error occurred migrating data in Object Store. The exception was: \r\n" + exc.ToString());
							throw;
						}
					}
					finally
					{
						if (session != null)
							session.Close();
					}
				}
			}

			// Unloads the legacy domain once every item has been processed.
			AppDomain.Unload(siteDomain);

			// Empties the static maps so that their data does not outlive this run.
			_users = new Dictionary<int, string>();
			_pages = new Dictionary<int, Guid>();

			RemoveTemporaryTblSchema();
		}

		/// <summary>
		/// Tries to read item fields, for example from EPiServer.WebParts.Admin.WebPartRegistrationData.
		/// </summary>
		/// <param name="id">Id of item.</param>
		/// <param name="typeName">typeName of the objects's type, can be null.</param>
		/// <param name="context">Context to read fields from.</param>
		/// <param name="session">In-memory session to retrieve item from in case of failed field read - not all objects are serialized.</param>
		/// <param name="fields">Fields that have been read.</param>
		/// <returns></returns>
		private static bool TryReadItemFields(object id, string typeName, ObjectStore462.Context context, ISession session, out ItemFields fields)
		{
			// On success the method returns true with the fields. If the read throws and the
			// session can load the item, it returns false with fields left null, and callers skip
			// the item. If the load also fails, the first read exception is rethrown, not the load
			// exception.
			fields = null;
			try
			{
				// A null typeName uses the legacy context's default type resolution; otherwise the
				// named type is used.
				fields = typeName != null ? context.GetItemFields(id, typeName) : context.GetItemFields(id);
				return true;
			}
			catch (Exception ex)
			{
				// maybe the item was not serialized?  try to load it and see if the default serialization kicks in
				try
				{
					session.Load(id);
					return false;
				}
				catch (Exception)
				{
					throw ex;
				}
			}
		}

		/// <summary>
		/// Sets the service description for legacy ServiceDescriptionItem and DefaultProducer.
		/// </summary>
		/// <param name="serviceFields"></param>
		/// <param name="ctx"></param>
		/// <returns></returns>
		private static ServiceDescription SetServiceDescription(MigrationContext ctx, ItemFields serviceFields)
		{
			// The legacy description object is read by field name through GetField. A missing
			// field name makes that call throw.
			object serviceDescriptorObj = serviceFields.Fields["_serviceDescription"];
			ServiceDescription serviceDescription = new ServiceDescription();
			// Each array is rebuilt element by element as new WSRP types. A null legacy array
			// stays null.
			serviceDescription.offeredPortlets = UpgradeArray<PortletDescription>(GetField<Array>("offeredPortlets", serviceDescriptorObj), ctx);
			serviceDescription.userCategoryDescriptions = UpgradeArray<ItemDescription>(GetField<Array>("userCategoryDescriptions", serviceDescriptorObj), ctx);
			serviceDescription.customUserProfileItemDescriptions = UpgradeArray<ItemDescription>(GetField<Array>("customUserProfileItemDescriptions", serviceDescriptorObj), ctx);
			serviceDescription.customWindowStateDescriptions = UpgradeArray<ItemDescription>(GetField<Array>("customWindowStateDescriptions", serviceDescriptorObj), ctx);
			serviceDescription.customModeDescriptions = UpgradeArray<ItemDescription>(GetField<Array>("customModeDescriptions", serviceDescriptorObj), ctx);
			// The legacy value is read as an int and cast to the CookieProtocol enum.
			serviceDescription.requiresInitCookie = (CookieProtocol)GetField<int>("requiresInitCookie", serviceDescriptorObj);
			object modelObj =
							GetField<object>("registrationPropertyDescription", serviceDescriptorObj);
			// Optional nested objects are created only when the legacy field holds a value, so a
			// null stays null.
			if (modelObj != null)
			{
				serviceDescription.registrationPropertyDescription = CreateInstance<ModelDescription>();
				CopyFields(modelObj, serviceDescription.registrationPropertyDescription, ctx);
			}

			object resourceListObj = GetField<object>("resourceList", serviceDescriptorObj);
			if (resourceListObj != null)
			{
				serviceDescription.resourceList = CreateInstance<ResourceList>();
				CopyFields(resourceListObj, serviceDescription.resourceList, ctx);
			}

			// Locales are plain strings, so the array is assigned without conversion.
			serviceDescription.locales = GetField<string[]>("locales", serviceDescriptorObj);

			return serviceDescription;
		}

		private static IDictionary<TKey, TValue> UpgradeDictionary<TKey, TValue>(IDictionary dictionary, MigrationContext ctx)
		{
			if (dictionary == null)
				return null;

			Dictionary<TKey, TValue> dict = new Dictionary<TKey , TValue>();
			foreach (object o in dictionary)
			{
				TValue value = CreateInstance<TValue>();
				CopyFields(dictionary[o], value, ctx);
				dict.Add((TKey)o, value);
			}

			return dict;
		}

		/// <summary>
		/// Used for all to identify PageReferences in properties (the request context might not be present!)
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="args"></param>
		private static void MigratePageReference(object sender, MigrateInstanceEventArgs args)
		{
			// Returns early when an earlier handler has already converted this value.
			if (args.Handled)
				return;

			// The match is on the simple type name only, so a PageReference from any namespace or
			// assembly is converted here. OldType cannot be null, because CopyFields raises the
			// event only for non-null values.
			switch (args.OldType.Name)
			{
				case "PageReference":
					// case where only page id and work id were defined but not the remote site
					PageReference pageReference = new PageReference(
						(int) args.OldType.GetProperty("ID").GetGetMethod().Invoke(args.OldInstance, null),
						(int) args.OldType.GetProperty("WorkID").GetGetMethod().Invoke(args.OldInstance, null),
						(string) args.OldType.GetProperty("RemoteSite").GetGetMethod().Invoke(args.OldInstance, null)
						);
					// TargetFieldName is left as the source field name, so CopyFields writes the
					// new PageReference into the field of the same name.
					args.NewInstance = pageReference;
					args.Handled = true;
					break;
			}
		}

		/// <summary>
		/// Converts pageId in XFormData objects to pageGuid.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="args"></param>
		private static void MigrateXFormDataPageId(object sender, MigrateInstanceEventArgs args)
		{
			if (args.Handled)
				return;

			// The handler applies only to the integer _pageId field of XFormData.
			// ObjectStoreTypeName holds the full name of the legacy source type that CopyFields
			// reads from.
			if (string.Equals("EPiServer.XForms.XFormData", args.ObjectStoreTypeName) &&
				string.Equals("_pageId", args.SourceFieldName) && args.OldInstance is int)
			{
				int pageId = (int) args.OldInstance;
				Guid pageGuid;
				if (_pages.TryGetValue(pageId, out pageGuid))
				{
					args.NewInstance = pageGuid;
					// Redirects the write to _pageGuid, because the target type has no integer
					// page id field.
					args.TargetFieldName = "_pageGuid";
					args.Handled = true;
				}
				else
				{
					// missing page for page-id (which means the xformdata is orphaned) - do not migrate
					args.CancelReason = string.Format("Page with id {0} does not exist, hence dropping XFormData for that page", pageId.ToString());
					// CopyFields logs CancelReason and skips the field. The XFormData branch then
					// sees an empty PageGuid and deletes the submission.
					args.Cancel = true;
				}
			}
		}

		/// <summary>
		/// Gets a field of any type by reflection.
		/// </summary>
		/// <typeparam name="TField"></typeparam>
		/// <param name="fieldName">Name of the field to get.</param>
		/// <param name="target">Instance to get field from.</param>
		private static TField GetField<TField>(string fieldName, object target)
		{
			// Reads a public or non-public instance field. If no field has that name, GetField
			// returns null and the call throws NullReferenceException.
			return (TField) target.GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
		}

		/// <summary>
		/// Upgrades an array to contain arrays and sub-arrays of a certain type.
		/// </summary>
		/// <typeparam name="TElement"></typeparam>
		/// <param name="array"></param>
		/// <returns>Converted array.</returns>
		private static TElement[] UpgradeArray<TElement>(Array array, MigrationContext ctx)
		{
			// Handles only flat arrays: every element becomes a new TElement with its fields
			// copied. For example, 3 legacy portlet descriptions give an array of 3 new ones, and
			// the length is kept.
			if (array == null)
				return null;

			List<TElement> list = new List<TElement>();
			foreach (object o in array)
			{
				TElement value = CreateInstance<TElement>();
				CopyFields(o, value, ctx);
				list.Add(value);
			}

			return list.ToArray();
		}

		/// <summary>
		/// Converts a source array into a new array of arrayType, element by element, nested arrays
		/// included.
		/// </summary>
		private static Array UpgradeArray(Array array, Type arrayType, MigrationContext ctx)
		{
			if (array == null)
				return null;

			// arrayType is the target field's array type, and its element type decides what to
			// create. For a jagged target such as PortletDescription[][], the outer element type
			// is PortletDescription[], so each inner array recurses with that type.
			Array upgraded = Array.CreateInstance(arrayType.GetElementType(), array.Length);
			int i = 0;
			object target;
			foreach (object o in array)
			{
				target = null;
				if (!o.GetType().IsArray)
				{
					// Activator.CreateInstance needs a public parameterless constructor, unlike
					// the CreateInstance helper.
					target = Activator.CreateInstance(arrayType.GetElementType());
					CopyFields(o, target, ctx);
				}
				else
				{
					target = UpgradeArray((Array)o, arrayType.GetElementType(), ctx);
				}
				upgraded.SetValue(target, i++);
			}
			return upgraded;
		}

		private static TItem UpgradeItem<TItem>(ItemFields itemFields, ISession session, MigrationContext ctx) where TItem : IItem
		{
			// A null field list makes CopyFields copy every field of the legacy item.
			return UpgradeItem<TItem>(itemFields, session, null, ctx);
		}

		private static TItem UpgradeItem<TItem>(ItemFields itemFields, ISession session, IList<string> fieldNames, MigrationContext ctx)
			where TItem : IItem
		{
			// The new item is created, filled, saved in the given session and returned, so callers
			// can inspect it after saving.
			TItem item = CreateInstance<TItem>();
			CopyFields(itemFields.Item, item, fieldNames, ctx);
			session.Save(item);

			return item;
		}

		private static TInstance CreateInstance<TInstance>()
		{
			// Finds a parameterless constructor of any visibility. A type without one gives a null
			// constructor, and Invoke then throws NullReferenceException.
			ConstructorInfo ctor = typeof (TInstance).GetConstructor(
				BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new Type[0], null);
			TInstance instance = (TInstance) ctor.Invoke(null);
			return instance;
		}

		private static void DropSchemas()
		{
			// Runs DropSchemas.sql against the source database. The file name is appended directly
			// to SqlFilesLocation, so that path must end with a separator.
			DataAccess dataAccess = DataAccess.CreateInstance(MigrationEngine.CurrentContext.ConfigurationHandler.SourceConfig);
			StreamReader sqlFile = new StreamReader(MigrationEngine.CurrentContext.SqlFilesLocation + "DropSchemas.sql");
			dataAccess.ExecuteSqlFile(sqlFile);
		}

		private static void DropIndexes()
		{
			// Runs DropIndexes.sql against the source database before any item is converted.
			DataAccess dataAccess = DataAccess.CreateInstance(MigrationEngine.CurrentContext.ConfigurationHandler.SourceConfig);
			StreamReader sqlFile = new StreamReader(MigrationEngine.CurrentContext.SqlFilesLocation + "DropIndexes.sql");
			dataAccess.ExecuteSqlFile(sqlFile);
		}

		private static string GetUserNameFromSid(int sid)
		{
			// A SID missing from the map is logged as a warning and returned as its decimal string
			// instead of throwing.
			if (!_users.ContainsKey(sid))
			{
				MigrationEngine.CurrentContext.Log.Write(LogLevel.Warning, string.Format("No user with SID '{0}' was found.", sid));
				return sid.ToString();
			}
			return _users[sid];
		}

		private static void InitUsers()
		{
			// Clears the map first so that users from an earlier run are not kept.
			_users.Clear();

			DataAccess dataAccess = DataAccess.CreateInstance(MigrationEngine.CurrentContext.ConfigurationHandler.SourceConfig);
			DataSet data = dataAccess.ExecuteSqlFileWithDataSet(new StreamReader(MigrationEngine.CurrentContext.SqlFilesLocation + "GetUsers.sql"));

			// An empty result logs a warning and leaves the map empty. Later SID lookups then fall
			// back to the number itself.
			if (data.Tables.Count < 1 || data.Tables[0].Rows.Count < 1)
			{
				MigrationEngine.CurrentContext.Log.Write(LogLevel.Warning, "No users found");
				return;
			}

			foreach (DataRow row in data.Tables[0].Rows)
			{
				// Column 0 is parsed as the integer SID and column 1 becomes the user name. A
				// repeated SID makes Add throw.
				_users.Add(int.Parse(row[0].ToString()), row[1].ToString());
			}
		}

		private static void ReadPageMap()
		{
			DataAccess dataAccess = DataAccess.CreateInstance(MigrationEngine.CurrentContext.ConfigurationHandler.SourceConfig);
			// Replaces the whole dictionary with the map returned by the data layer, rather than
			// filling the existing one.
			_pages = dataAccess.GetPageMap();
		}

		private static void CopyFields(object source, object target, MigrationContext ctx)
		{
			CopyFields(source, target, null, ctx);
		}

		private static void CopyFields(Dictionary<string, object> sourceFields, object target)
		{
			// Used for web part registration items. Each target field whose name is a key receives
			// the stored value unconverted, and keys that match no field are ignored.
			FieldInfo[] targetFields = target.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			foreach (FieldInfo targetField in targetFields)
			{
				if (sourceFields.ContainsKey(targetField.Name))
				{
					targetField.SetValue(target, sourceFields[targetField.Name]);
				}
			}
		}

		/// <summary>
		/// Copy src instance fields to dest instance fields, dest fields will be
		/// identified by name. Source fields without equal name match are ignored.
		/// </summary>
		/// <param name="source">Source object instance.</param>
		/// <param name="target">Target object instance.</param>
		public static void CopyFields(object source, object target, IList<string> fieldNames, MigrationContext ctx)
		{
			// A null source leaves the target untouched. This is how an EPiServer-typed field
			// whose old value is null ends up as a new empty instance.
			if (source == null)
				return;

			// Reflection returns only the private fields declared on the source's own type, not
			// private fields of its base classes, so those are never copied.
			FieldInfo[] sourceFields = source.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

			foreach (FieldInfo sourceField in sourceFields)
			{
				// A null list copies every field; otherwise only the named fields are copied.
				if (fieldNames == null || fieldNames.Contains(sourceField.Name))
				{
					object oldInstance = sourceField.GetValue(source);

					#region MigratingInstance

					// Handlers run only for non-null values. A null value goes straight to the
					// name-and-type match below.
					if (oldInstance != null && MigratingInstance != null)
					{
						MigrateInstanceEventArgs args = new MigrateInstanceEventArgs(source.GetType().FullName, sourceField.Name, oldInstance);
						MigratingInstance(null, args);

						// A cancelled field is skipped and keeps the value the target constructor
						// gave it.
						if (args.Cancel)
						{
							ctx.Log.Write(LogLevel.Information,
							              string.IsNullOrEmpty(args.CancelReason)
							              	? "Conversion of field named '" + sourceField.Name + "was cancelled by eventhandler"
							              	: args.CancelReason);
							continue;
						}

						if (args.Handled)
						{
							// get target field to set from argument name
							FieldInfo targetField =
								target.GetType().GetField(args.TargetFieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

							if (targetField == null)
							{
								ctx.Log.Write(LogLevel.Warning,
								              "Could not find a field named '" + args.TargetFieldName + "in target instance of type " + target.GetType().Name + ".");
								continue;
							}

							targetField.SetValue(target, args.NewInstance);
							continue;
						}
					}

					#endregion MigratingInstance

					FieldInfo targetFieldInfo = target.GetType().GetField(sourceField.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
	
					// Field types are compared by simple name, so a legacy type and a new type
					// with the same name match across namespaces and assemblies. A mismatch or a
					// missing field is logged and the field is skipped.
					if (targetFieldInfo == null || targetFieldInfo.FieldType.Name != sourceField.FieldType.Name)
					{
						ctx.Log.Write(LogLevel.Warning, "Could not find a field named '" + sourceField.Name + "' of type " + sourceField.FieldType + "in target instance of type " + target.GetType().Name + ".");
					}
					else if (IsEPiServerType(targetFieldInfo.FieldType))
					{
						// A non-array field from an EPiServer assembly gets a new target instance
						// filled recursively, an array field a new array of such instances.
						// Assigning the old object would keep the legacy type.
						if (!targetFieldInfo.FieldType.IsArray)
						{
							// Creating a new instance needs a public parameterless constructor on
							// the field type.
							object targetFieldInstance = Activator.CreateInstance(targetFieldInfo.FieldType);
							CopyFields(oldInstance, targetFieldInstance, ctx);
							targetFieldInfo.SetValue(target, targetFieldInstance);
						}
						else
						{
							targetFieldInfo.SetValue(target, UpgradeArray((Array)oldInstance, targetFieldInfo.FieldType, ctx));
						}
					}
					else
					{
						// Primitive, string and other non-EPiServer values are assigned by
						// reference as read from the source.
						targetFieldInfo.SetValue(target, oldInstance);
					}
				}
			}
		}

		#region MigratingInstance

		/// <summary>
		/// Hook allowing for handling of conversion between old type to new type where names differ.
		/// </summary>
		public static event MigratingInstanceHandler MigratingInstance;

		/// <summary>
		/// Args for migrating instance handler.
		/// </summary>
		public class MigrateInstanceEventArgs : EventArgs
		{
			/// <summary>
			/// Set by a handler to make CopyFields write NewInstance into TargetFieldName instead
			/// of doing the default copy.
			/// </summary>
			private bool _handled;
			private object _newInstance;
			/// <summary>
			/// The raw value read from the source field.
			/// </summary>
			private object _oldInstance;
			private Type _oldType;
			/// <summary>
			/// Full name of the source object's type, used by handlers to pick the fields they
			/// convert.
			/// </summary>
			private string _objectStoreTypeName;
			private string _sourceFieldName;
			private string _targetFieldName;

			public MigrateInstanceEventArgs(string objectStoreTypeName, string fieldName, object oldInstance)
			{
				_oldInstance = oldInstance;
				// OldType is null only when no value was given; CopyFields never raises the event
				// with a null value.
				_oldType = _oldInstance != null ? _oldInstance.GetType() : null;
				_sourceFieldName = fieldName;
				// The target name starts equal to the source name, so a handler only sets it when
				// the field is renamed.
				_targetFieldName = fieldName;
				_objectStoreTypeName = objectStoreTypeName;
			}

			public bool Handled
			{
				get { return _handled; }
				set { _handled = value; }
			}

			/// <summary>
			/// When Cancel is set, CopyFields skips the field and logs CancelReason, or a default
			/// message if it is empty.
			/// </summary>
			public bool Cancel { get; set; }
			public string CancelReason { get; set; }

			public object NewInstance
			{
				get { return _newInstance; }
				set { _newInstance = value; }
			}

			public object OldInstance
			{
				get { return _oldInstance; }
			}

			public Type OldType
			{
				get { return _oldType; }
			}

			public string ObjectStoreTypeName
			{
				get { return _objectStoreTypeName; }
			}

			public string SourceFieldName
			{
				get { return _sourceFieldName; }
			}

			public string TargetFieldName
			{
				get { return _targetFieldName; }
				set { _targetFieldName = value; }
			}
		}

		/// <summary>
		/// Signature of the MigratingInstance handlers. CopyFields always passes null as the
		/// sender.
		/// </summary>
		public delegate void MigratingInstanceHandler(object sender, MigrateInstanceEventArgs args);

		#endregion MigratingInstance

		private static bool IsEPiServerType(Type type)
		{
			// A substring test on the full assembly name: for example "EPiServer.Wsrp, Version=…"
			// matches. Types from matching assemblies are rebuilt recursively in CopyFields rather
			// than assigned directly.
			string assemblyName = type.Assembly.FullName;
			return assemblyName.Contains("EPiServer") || assemblyName.Contains("BradeZo");
		}

		private static void SetupBaseLibrary(string connectionString, bool isOracle)
		{
			// The class factory and default object store must be in place before the schemas and
			// sessions below use Context.Repository.
			ClassFactory.Instance = new DefaultBaseLibraryFactory("DefaultBLF");

			// The Oracle store name here must match the name passed to CreateSession in Update.
			if (isOracle)
				Context.Repository.DefaultObjectStore = new OracleObjectStore("oracle", connectionString);
			else
				Context.Repository.DefaultObjectStore = new SqlObjectStore("localdatabase", connectionString);

			// EPiServer.Export.Serialization

			Type type;
			ISchema schema;

			// Each block first checks for an existing schema, so a second call does not add a
			// duplicate. These collection interfaces get hand-built schemas that store contents as
			// key, value and type arrays.
			if (Context.Repository.SchemaForType(typeof (IList)) == null)
			{
				type = typeof (IList);
				schema = new DefaultSchema(type.Name);
				schema.Add("Values", new SchemaItem("Values", false, typeof (object[])));
				Context.Repository.Schemas.Add(schema.SchemaId, schema);
				Context.Repository.RegisterType(type, schema.SchemaId);
			}
			if (Context.Repository.SchemaForType(typeof (IDictionary)) == null)
			{
				type = typeof (IDictionary);
				schema = new DefaultSchema(type.Name);
				schema.Add("Keys", new SchemaItem("Keys", false, typeof (object[])));
				schema.Add("Values", new SchemaItem("Values", false, typeof (object[])));
				Context.Repository.Schemas.Add(schema.SchemaId, schema);
				Context.Repository.RegisterType(type, schema.SchemaId);
			}
			if (Context.Repository.SchemaForType(typeof (IDictionary<,>)) == null)
			{
				type = typeof (IDictionary<,>);
				schema = new DefaultSchema(type.Name);
				schema.Add("Keys", new SchemaItem("Keys", false, typeof (object[])));
				schema.Add("Values", new SchemaItem("Values", false, typeof (object[])));
				schema.Add("Types", new SchemaItem("Types", false, typeof (int[])));
				Context.Repository.Schemas.Add(schema.SchemaId, schema);
				Context.Repository.RegisterType(type, schema.SchemaId);
			}
			if (Context.Repository.SchemaForType(typeof (NameValueCollection)) == null)
			{
				type = typeof (NameValueCollection);
				schema = new DefaultSchema("System.Collections.Specialized.NameValueCollection");
				schema.Add("ReadOnly", new SchemaItem("ReadOnly", false, typeof (bool)));
				// NameValueCollection is stored as its internal state: comparers, count, version,
				// and parallel key and value arrays.
				schema.Add("HashProvider", new SchemaItem("HashProvider", false, typeof (IHashCodeProvider)));
				schema.Add("Comparer", new SchemaItem("Comparer", false, typeof (IComparer)));
				schema.Add("KeyComparer", new SchemaItem("KeyComparer", false, typeof (IEqualityComparer)));
				schema.Add("Count", new SchemaItem("Count", false, typeof (int)));
				schema.Add("Keys", new SchemaItem("Keys", false, typeof (string[])));
				schema.Add("Values", new SchemaItem("Values", false, typeof (object[])));
				schema.Add("Version", new SchemaItem("Version", false, typeof (int)));
				Context.Repository.Schemas.Add(schema.SchemaId, schema);
				Context.Repository.RegisterType(type, schema.SchemaId);
			}

			// System.Collections

			RegisterSchemaAndType("System.Collections.ArrayList", typeof (ArrayList));
			RegisterSchemaAndType("System.Collections.CaseInsensitiveHashCodeProvider", typeof (CaseInsensitiveHashCodeProvider));
			RegisterSchemaAndType("System.Globalization.TextInfo", typeof (TextInfo));
			RegisterSchemaAndType("System.Collections.CaseInsensitiveComparer", typeof (CaseInsensitiveComparer));
			RegisterSchemaAndType("System.Globalization.CompareInfo", typeof (CompareInfo));

			// EPiServer.Core.Serialization

			RegisterSchemaAndType("DefaultItem", typeof (DefaultItem));
			RegisterSchemaAndType("FileItem", typeof (EPiServer.Web.Hosting.Versioning.Store.FileItem));

			RegisterSchemaAndType("DirectoryItem", typeof (EPiServer.Web.Hosting.Versioning.Store.DirectoryItem));

			// FileRevision gets an explicit schema. Its summary is stored as two parallel arrays,
			// _summary_keys and _summary_values.
			if (Context.Repository.SchemaForType(typeof (EPiServer.Web.Hosting.Versioning.Store.FileRevision)) == null)
			{
				type = typeof (EPiServer.Web.Hosting.Versioning.Store.FileRevision);
				schema = new DefaultSchema("FileRevision");
				schema.Add("_id", new SchemaItem("_id", false, typeof (object)));
				schema.Add("_name", new SchemaItem("_name", false, typeof (string)));
				schema.Add("_created", new SchemaItem("_created", false, typeof (DateTime)));
				schema.Add("_createdBy", new SchemaItem("_createdBy", false, typeof (string)));
				schema.Add("_length", new SchemaItem("_length", false, typeof (long)));
				schema.Add("_comments", new SchemaItem("_comments", false, typeof (string)));
				schema.Add("_summary_keys", new SchemaItem("_summary_keys", false, typeof (string[])));
				schema.Add("_summary_values", new SchemaItem("_summary_values", false, typeof (object[])));
				Context.Repository.Schemas.Add(schema.SchemaId, schema);
				Context.Repository.RegisterType(type, schema.SchemaId);
			}

			// EPiServer.XForms

			if (Context.Repository.SchemaForType(typeof (XForm)) == null)
			{
				type = typeof (XForm);
				TypeSchemaBuilder.RegisterSchemaAndType(type.Name, type);

				type = typeof (SerializableXmlDocument);
				schema = new DefaultSchema(type.Name);
				schema.Add("XmlDocumentString", new SchemaItem("XmlDocumentString", false, typeof (string)));
				Context.Repository.Schemas.Add(schema.SchemaId, schema);
				Context.Repository.RegisterType(type, schema.SchemaId);
			}

			// EPiServer.Log.Analyzer

			RegisterSchemaAndType("EPiServer.Log.Analyzer.PageSpanContainer", typeof (PageSpanContainer));
			// The rest of these registrations go through the guarded helper, so types that already
			// have a schema are left alone.
			RegisterSchemaAndType("EPiServer.Log.Analyzer.PageSpan", typeof (PageSpan));

			// EPiServer.WebParts.Admin

			RegisterSchemaAndType("EPiServer.WebParts.UI.Admin.WebPartRegistrationParameter",
			                      typeof (EPiServer.WebParts.UI.Admin.WebPartRegistrationParameter));
			RegisterSchemaAndType("EPiServer.WebParts.UI.Admin.WebPartRegistrationData",
			                      typeof (EPiServer.WebParts.UI.Admin.WebPartRegistrationData));

			// EPiServer.XForms

			RegisterSchemaAndType("EPiServer.XForms.XFormData", typeof (XFormData));

			// EPiServer.Core

			RegisterSchemaAndType("EPiServer.Core.PageReference", typeof (PageReference));

			// EPiServer.Enterprise.Mirroring

			RegisterSchemaAndType("MirroringInfo", typeof (EPiServer.Enterprise.Mirroring.MirroringInfo));
			RegisterSchemaAndType("DestinationInfo", typeof (EPiServer.Enterprise.Mirroring.DestinationInfo));
			RegisterSchemaAndType("MirrorLookupInfo", typeof (EPiServer.Enterprise.Mirroring.MirrorLookupInfo));
			RegisterSchemaAndType("ContentPackage", typeof (EPiServer.Enterprise.Mirroring.ContentPackage));

			RegisterSchemaAndType("TreeDiffInfo", typeof (EPiServer.Enterprise.Diff.TreeDiffInfo));
			RegisterSchemaAndType("TreeNode", typeof (EPiServer.Enterprise.Diff.TreeNode));
			RegisterSchemaAndType("TreeNodeLanguage", typeof (EPiServer.Enterprise.Diff.TreeNodeLanguage));

			// EPiServer.Wsrp

			RegisterSchemaAndType("DefaultProducerOfferedPortlet", typeof (EPiServer.Wsrp.Producer.Driver.DefaultProducerOfferedPortlet));
			RegisterSchemaAndType("DefaultConsumerConfiguredPortlet",
			                      typeof (EPiServer.Wsrp.Producer.Driver.DefaultConsumerConfiguredPortlet));
			RegisterSchemaAndType("DefaultClientPage", typeof (DefaultClientPage));
			RegisterSchemaAndType("DefaultProducer", typeof (DefaultProducer));
			RegisterSchemaAndType("DefaultUser", typeof (DefaultUser));
			RegisterSchemaAndType("UserContext", typeof (EPiServer.Wsrp.V1.Types.UserContext));
			RegisterSchemaAndType("DefaultWsrpPortlet", typeof (DefaultWsrpPortlet));
			RegisterSchemaAndType("DefaultPortletState", typeof (DefaultPortletState));
			RegisterSchemaAndType("DefaultRegistration", typeof (EPiServer.Wsrp.Producer.Driver.DefaultRegistration));
			// Registers System.Uri and the WSRP description types that make up converted service
			// descriptions and producers.
			RegisterSchemaAndType("System.Uri", typeof (Uri));
			RegisterSchemaAndType("ServiceDescriptionItem", typeof (ServiceDescriptionItem));
			RegisterSchemaAndType("ServiceDescription", typeof (ServiceDescription));
			RegisterSchemaAndType("PortletDescription", typeof (PortletDescription));
			RegisterSchemaAndType("ItemDescription", typeof (ItemDescription));
			RegisterSchemaAndType("CookieProtocol", typeof (CookieProtocol));
			RegisterSchemaAndType("ModelDescription", typeof (ModelDescription));
			RegisterSchemaAndType("ResourceList", typeof (ResourceList));
			RegisterSchemaAndType("LocalizedString", typeof (LocalizedString));
			RegisterSchemaAndType("EPiServer.Wsrp.V1.Types.MarkupType", typeof (MarkupType));
			RegisterSchemaAndType("EPiServer.Wsrp.Consumer.Driver.DefaultPortletKey", typeof (DefaultPortletKey));
			RegisterSchemaAndType("EPiServer.Wsrp.V1.Types.PortletContext", typeof (EPiServer.Wsrp.V1.Types.PortletContext));
			RegisterSchemaAndType("EPiServer.Wsrp.Producer.Driver.UserControlPortletInvoker",
			                      typeof (EPiServer.Wsrp.Producer.Driver.UserControlPortletInvoker));
		}

		public static void RegisterSchemaAndType(string schemaId, Type type)
		{
			// Registers the type under schemaId only when the repository has no schema for it yet,
			// so repeated setup calls are harmless.
			if (Context.Repository.SchemaForType(type) == null)
				TypeSchemaBuilder.RegisterSchemaAndType(schemaId, type);
		}

		private static void CopyTblSchema()
		{
			// Runs CreateTempSchema.sql, which Update calls after DropIndexes and before the item
			// loop.
			DataAccess dataAccess = DataAccess.CreateInstance(MigrationEngine.CurrentContext.ConfigurationHandler.SourceConfig);
			StreamReader sqlFile = new StreamReader(MigrationEngine.CurrentContext.SqlFilesLocation + "CreateTempSchema.sql");
			dataAccess.ExecuteSqlFile(sqlFile);
		}

		private static void RemoveTemporaryTblSchema()
		{
			// Runs RemoveTempSchema.sql. Update calls it only after the loop and the domain unload
			// have completed.
			DataAccess dataAccess = DataAccess.CreateInstance(MigrationEngine.CurrentContext.ConfigurationHandler.SourceConfig);
			StreamReader sqlFile = new StreamReader(MigrationEngine.CurrentContext.SqlFilesLocation + "RemoveTempSchema.sql");
			dataAccess.ExecuteSqlFile(sqlFile);
		}
	}
}
