/*
 * Holds an adapter's description and driver date as read-only strings; GetVideoDriverDate reads
 * DriverDate from the adapter's resolved registry key, giving an empty string when the value is
 * absent.
 */
using System;
using DTuneInterface;

namespace telviVia
{
    public class VideoAdapterInfo
    {
        public static string GetVideoDriverDate(string regKey)
        {
            string CompKey = Reg.ConvertSymbolicLink(regKey);
            return Reg.GetValue(CompKey, "DriverDate", string.Empty) as string;
        }

        private readonly string _drvDesc;
        private readonly string _drvDate;


        public VideoAdapterInfo(string DrvDesc, string DrvDate)
        {
            _drvDesc = DrvDesc;
            _drvDate = DrvDate;
        }


        public string Name
        {
            get { return _drvDesc; }
        }

        public string Date
        {
            get { return _drvDate; }
        }
    }
}
