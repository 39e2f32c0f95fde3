/*
 * Holds a record of twelve string fields and six boolean flags with no behavior of its own. The
 * flags default to false until set, so a record created without them grants none of Use, AddNew,
 * Browse, Accessory, A_Browse or A_AddNew.
 */
namespace ClockIn
{
    public class TbPowerList
    {
        public string FilePath { get; set; }
        public string FileType { get; set; }
        public string ProgId { get; set; }
        public string OrgId { get; set; }
        public string OrgName { get; set; }
        public string TypeId { get; set; }
        public string TypeName { get; set; }
        public string BizAttr { get; set; }
        public string CompanyId { get; set; }
        public string PersonId { get; set; }
        public string CondString { get; set; }
        public bool Use { get; set; }
        public bool AddNew { get; set; }
        public bool Browse { get; set; }
        public bool Accessory { get; set; }
        public bool A_Browse { get; set; }
        public bool A_AddNew { get; set; }
        public string FOrgId { get; set; }

    }

}
