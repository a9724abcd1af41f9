using System.Collections.Generic;
using Windows.Foundation;

namespace Quavilor.SecondScreen.Display
{
    /*
     * Monitor 또는 Display 에 관한 설정/지원 정보 class
     *
     *  - Mode
     *  - Resolution
     *  - Position
     *  - Orientation
     *  - Device type
     *  - Supporting Resolution list
     */

    public sealed class DisplayMonitorInfo
    {
        public uint ModeInfoIndex { get; set; }
        public string MonitorName { get; set; }
        public string MonitorDevicePath { get; set; }
        public int MonitorNumber { get; set; }
        public Size Resolution { get; set; }
        public Point Position { get; set; }
        public bool IsSecondScreen { get; set; }
        public bool IsMiracast { get; set; }
        public bool IsLocalPc { get; set; }
        public bool IsInternal { get; set; }
        public bool IsOneUI511OrHigher { get; set; }
        public DisplayDeviceType DeviceType { get; set; }
        public DisplayMode Mode { get; set; }
        public DisplayOrientation Orientation { get; set; }
        public int Scale { get; set; }
        public List<Size> Resolutions { get; set; }
        public Size RecommendedResolution { get; set; }
        /// <summary>
        /// Display 장치를 배율을 조정하기 위한 지원 배율 목록
        /// Get the list to scaling Ratio to adjust display device
        /// </summary>
        public List<int> Scales { get; set; }
        /// <summary>
        /// 추천 배율
        /// Display 장치에 대한 추천 배율 값 반환
        /// </summary>
        public int RecommendedScale { get; set; }

        public DisplayMonitorInfo()
        {
            Resolutions = new List<Size>();
            Scales = new List<int>();
        }
    }
}
