/*
 * One property listing as the posters read it, with its parts. Every part starts as an empty
 * object or list, because each poster reads them whatever the listing's kind. Listings are read
 * from JSON files by the start, so every member is a plain settable property.
 */
using System.Collections.Generic;

namespace HouseClient
{
    public enum HouseDataType
    {
        Sell,
        Rent,
        /// <summary>
        /// SoHousePost's name for Sell.
        /// </summary>
        Sale = Sell
    }

    public enum HouseDataSubType
    {
        House,
        Villa,
        Office,
        Shop,
        Factory,
        Temporary,
        Close,
        Other
    }

    public enum RentType
    {
        Whole,
        Single
    }

    public class HouseData
    {
        public HouseDataSubType SubType { get; set; }
        public HouseDataType DataType { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// The description as HTML.
        /// </summary>
        public string Content { get; set; }
        /// <summary>
        /// The estate's name.
        /// </summary>
        public string AreaName { get; set; }
        /// <summary>
        /// The district.
        /// </summary>
        public string Wymc { get; set; }
        public string CommName { get; set; }
        public string Address { get; set; }
        public double BuildArea { get; set; }
        /// <summary>
        /// A sale price in 万, a rent per month.
        /// </summary>
        public double Price { get; set; }
        public double PropFee { get; set; }
        public string Privilege { get; set; }
        public int HouseAge { get; set; }
        public bool IsOverFiveYear { get; set; }
        /// <summary>
        /// The fitment in one character: 毛, 简, 中 or 精.
        /// </summary>
        public string ShortGanjiFitmentType { get; set; }
        /// <summary>
        /// The orientation in one character, e.g. 南.
        /// </summary>
        public string ShortHouseOri { get; set; }
        public HouseType HouseType { get; set; } = new HouseType();
        public HouseFloor HouseFloor { get; set; } = new HouseFloor();
        public ShopData ShopData { get; set; } = new ShopData();
        public OfficeData OfficeData { get; set; } = new OfficeData();
        public RentData RentData { get; set; } = new RentData();
        public List<HouseImage> AllImages { get; set; } = new List<HouseImage>();

        public string SubTypeName
        {
            get
            {
                switch (SubType)
                {
                    case HouseDataSubType.Villa: return "别墅";
                    case HouseDataSubType.Office: return "写字楼";
                    case HouseDataSubType.Shop: return "商铺";
                    case HouseDataSubType.Factory: return "厂房";
                    case HouseDataSubType.Temporary: return "临时用房";
                    case HouseDataSubType.Close: return "仓库";
                    case HouseDataSubType.Other: return "其他";
                    default: return "住宅";
                }
            }
        }
    }

    public class HouseType
    {
        public int RoomCount { get; set; }
        public int OfficeCount { get; set; }
        public int ToiletCount { get; set; }
        public int CookroomCount { get; set; }
        public int BalconyCount { get; set; }

        /// <summary>
        /// Written as the sites label it, e.g. 2室1厅1卫.
        /// </summary>
        public override string ToString()
        {
            return RoomCount + "室" + OfficeCount + "厅" + ToiletCount + "卫";
        }
    }

    public class HouseFloor
    {
        public int ProFloor { get; set; }
        public int FloorNum { get; set; }

        /// <summary>
        /// The floor over the building's floors, e.g. 5/18.
        /// </summary>
        public override string ToString()
        {
            return ProFloor + "/" + FloorNum;
        }
    }

    public class ShopData
    {
        public string Type { get; set; }
        public string ShopType { get; set; }
    }

    public class OfficeData
    {
        public string Type { get; set; }
        public string PropertyGrade { get; set; }
    }

    public class RentData
    {
        public RentType RentType { get; set; }
        /// <summary>
        /// The facilities, e.g. 空调 and 宽带.
        /// </summary>
        public List<string> HouseHave { get; set; } = new List<string>();
    }

    public class HouseImage
    {
        public string FilePath { get; set; }
    }
}
