/*
 * Saves a CRM activity sent from the mobile client. It loads the CRM_ACTIVITY form metadata, then
 * edits either the stored activity (when an Id is given) or a new empty row. It copies plain
 * values straight onto field properties and routes base-data references through SetBaseFieldValue,
 * which writes the reference object, the reference id, or both. The row is then handed to the save
 * service as a single-row "Save" operation, whose result is returned unchanged.
 */
using Kingdee.BOS.App;
using Kingdee.BOS.BusinessEntity.Mobile;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Mobile.Contract;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Mobile.App.Core
{
    /// <summary>
    /// CRM移动端插件
    /// </summary>
    public class CRMMobileService : ICRMMobileService
    {
        public IOperationResult SaveCRMActivity(Context ctx, CRMActivityInfo activity) {
            IMetaDataService mservice = ServiceHelper.GetService<IMetaDataService>();
            // The third argument is passed as true; the cast yields null for non-form metadata,
            // which would fail at the next line.
            FormMetadata meta = mservice.Load(ctx, "CRM_ACTIVITY", true) as FormMetadata;
            BusinessInfo info = meta.BusinessInfo;
            DynamicObject activeRow = null;
            // An Id of 0 means a new activity; any other value reloads the stored row, so the
            // fields below overwrite it.
            if (activity.Id != 0) {
                IViewService viewService = Kingdee.BOS.App.ServiceHelper.GetService<IViewService>();
                activeRow = viewService.LoadSingle(ctx, activity.Id, info.GetDynamicObjectType());
            } else {
                activeRow = new DynamicObject(info.GetDynamicObjectType());
            }
            info.GetField("FName").DynamicProperty.SetValue(activeRow, activity.Name);
            SetBaseFieldValue(info, "FActivityType", activity.ActivityType, activeRow);
            SetBaseFieldValue(info, "FEssentiality", activity.ActivityImportantLevel, activeRow);
            SetBaseFieldValue(info, "FCustomerID", activity.ActivityCustomer, activeRow);
            // The organization always comes from the caller's current organization, not from the
            // activity data.
            SetBaseFieldValue(info, "FOrgId", ctx.CurrentOrganizationInfo.ID, activeRow);
            info.GetField("FStatus").DynamicProperty.SetValue(activeRow, activity.ActivityStatus);
            info.GetField("FPlanStartTime").DynamicProperty.SetValue(activeRow, activity.ActivityStartTime);
            info.GetField("FPlanEndTime").DynamicProperty.SetValue(activeRow, activity.ActivityEndTime);
            info.GetField("FAlertFlat").DynamicProperty.SetValue(activeRow, activity.IsAlertFlat);
            info.GetField("FPreDays").DynamicProperty.SetValue(activeRow, activity.PreDays);
            info.GetField("FPRETYPE").DynamicProperty.SetValue(activeRow, activity.PreType);
            ISaveService saveService = Kingdee.BOS.App.ServiceHelper.GetService<ISaveService>();
            // The operation option is passed as null.
            IOperationResult result = saveService.Save(ctx, info, new DynamicObject[] { activeRow }, (Kingdee.BOS.Orm.OperateOption)null, "Save");
            return result;
        }

        /// <summary>
        /// Writes a base-data field on the row in one of three ways: null clears both the reference
        /// object and its id, a DynamicObject sets both, and any other value is taken as the id
        /// alone.
        /// </summary>
        private void SetBaseFieldValue(BusinessInfo info, string fieldKey, object value, DynamicObject activeRow)
        {
            BaseDataField baseField = info.GetField(fieldKey) as BaseDataField;
            if (baseField == null)
            {
                // A key that is missing or not a base-data field is skipped silently, so that
                // value is never written.
                return;
            }
            // 无值
            if (value == null)
            {
                // 设置空值
                baseField.DynamicProperty.SetValue(activeRow, null);
                baseField.RefIDDynamicProperty.SetValue(activeRow, null);
                return;
            }
            // 动态对象 == 已加载底层数据实体对象
            if (value is DynamicObject)
            {
                // 取基础资料ID的值
                object pkId = ((DynamicObject)value)["Id"];
                // The "Id" entry of the loaded object becomes the stored reference id; for
                // example, an object with Id 1001 stores 1001.
                baseField.DynamicProperty.SetValue(activeRow, value);
                baseField.RefIDDynamicProperty.SetValue(activeRow, pkId);
            }
            else
            {
                // Only the id is set here; the reference object property keeps whatever it held
                // before.
                baseField.RefIDDynamicProperty.SetValue(activeRow, value);
            }
        }
    }
}
