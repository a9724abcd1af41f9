/*
 * Reads the scaling range of one display source through the Windows display-configuration
 * device-info calls, and sets a new scale on it. The constructor stores the path and queries the
 * source at once. It turns the signed offsets that Windows reports around the recommended step
 * into percentages from a fixed step table. ChangeScale goes the other way: it converts a
 * percentage back into an offset from the recommended step before sending it. Every request is
 * addressed by the adapter ID and source ID taken from the stored path.
 */
namespace Quavilor.SecondScreen.Display
{
    using Diagnostics;
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using static System.FormattableString;

    /// <summary>
    /// ScaleSettings class
    /// </summary>
    internal class ScaleSettings
    {
        /// <summary>
        /// Scale list.
        /// </summary>
        private readonly List<int> scaleList = new List<int>
        {
            100, 125, 150, 175, 200, 225, 250, 300, 350, 400, 450, 500
        };

        /// <summary>
        /// Display config path.
        /// </summary>
        public DisplayConfigPathInfo PathInfo { get; private set; }

        /// <summary>
        /// Gets scales.
        /// </summary>
        public List<int> Scales { get; private set; } = new List<int>();

        /// <summary>
        /// Recommended scale index.
        /// </summary>
        public int RecommendedScaleIndex { get; private set; }

        /// <summary>
        /// Recommended scale.
        /// </summary>
        public int RecommendedScale { get; private set; }

        /// <summary>
        /// Current scale.
        /// </summary>
        public int Scale { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ScaleSettings"/> class.
        /// </summary>
        /// <param name="pathInfo">Display Config Path Info.</param>
        public ScaleSettings(DisplayConfigPathInfo pathInfo)
        {
            this.PathInfo = pathInfo;
            // The query runs here so the scale properties are filled before any caller reads them;
            // if it fails, they keep their defaults and Scales stays empty.
            this.UpdateScaleSettings();
        }

        /// <summary>
        /// Change display scale in percentage.
        /// </summary>
        /// <param name="scale">Scale value in percentage.</param>
        /// <returns>Scale index.</returns>
        public int ChangeScale(int scale)
        {
            var scaleIndex = this.scaleList.IndexOf(scale);
            Log.Write("scaleIndex = " + scaleIndex);
            // Converts a table position into a signed offset from the recommended step. For
            // example, recommended index 2 (150) and scale 200 at index 4 give offset 2. A scale
            // that is not in the table makes IndexOf return -1, so the offset becomes -1 minus the
            // recommended index.
            var calculatedScaleIndex = scaleIndex - this.RecommendedScaleIndex;
            Log.Write("calculatedScaleIndex = " + calculatedScaleIndex);
            this.SetDisplayConfigSourceScale(calculatedScaleIndex);
            // The value returned is this offset, not the table position.
            return calculatedScaleIndex;
        }

        /// <summary>
        /// Update scale settings.
        /// </summary>
        private void UpdateScaleSettings()
        {
            Log.Write("(+)");

            try
            {
                DisplayConfigSourceScaleGet scaleSettings = this.GetDisplayConfigSourceScale();
                // Min and max are offsets around the recommended step, so the number of steps is
                // max minus min plus one; min -2 and max 3 give 6 steps, 100 through 225.
                var length = scaleSettings.MaxScale - scaleSettings.MinScale + 1;
                for (var i = 0; i < length; i++)
                {
                    this.Scales.Add(this.scaleList[i]);
                }

                // The recommended step has offset 0, which sits -MinScale places from the start of
                // the table; min -2 gives index 2 and a recommended scale of 150.
                this.RecommendedScaleIndex = -scaleSettings.MinScale;
                this.RecommendedScale = this.scaleList[this.RecommendedScaleIndex];

                // A current offset outside the reported range is treated as 0, so Scale falls back
                // to the recommended value.
                if ((scaleSettings.CurrentScale < scaleSettings.MinScale) || (scaleSettings.CurrentScale > scaleSettings.MaxScale))
                {
                    scaleSettings.CurrentScale = 0;
                }

                // Shifting the offset by -MinScale gives the table position; current 1 with min -2
                // gives position 3, which is 175.
                this.Scale = this.scaleList[scaleSettings.CurrentScale - scaleSettings.MinScale];

                Log.Write(Invariant($"RecommendedScaleIndex = {this.RecommendedScaleIndex}, RecommendedScale = {this.RecommendedScale}, Scale = {this.Scale}"));
            }
            catch (Exception ex)
            {
                // Any exception, such as an index past the twelve table entries, is logged and
                // swallowed, so the properties may stay at zero and Scales may be only partly
                // filled.
                Log.Write(Invariant($"Exception : {ex.Message}"));
            }

            Log.Write("(-)");
        }

        /// <summary>
        /// Get DisplayConfig source scale
        /// </summary>
        /// <returns>DISPLAYCONFIG_SOURCE_SCALE.</returns>
        private DisplayConfigSourceScaleGet GetDisplayConfigSourceScale()
        {
            var request = new DisplayConfigSourceScaleGet();

            // Size must be the size of the whole get structure and Type must select the scale
            // query; together they tell the native call how to read the buffer.
            request.Header.Size = (uint)Marshal.SizeOf(typeof(DisplayConfigSourceScaleGet));
            request.Header.AdapterID = this.PathInfo.sourceInfo.adapterId;
            request.Header.ID = this.PathInfo.sourceInfo.id;
            request.Header.Type = DisplayConfigDeviceInfoType.DISPLAYCONFIG_DEVICE_INFO_GET_SCALE;

            var result = NativeDisplay.DisplayConfigGetDeviceInfo(ref request);
            Log.Write("error = " + result);
            if (result != NativeDisplay.ERROR_SUCCESS)
            {
                // UpdateScaleSettings catches this, so the scale properties keep their defaults.
                throw new InvalidOperationException("error = " + result);
            }

            Log.Write(Invariant($"CurrentScale = {request.CurrentScale}, MinScale = {request.MinScale}, MaxScale = {request.MaxScale}"));
            return request;
        }

        /// <summary>
        /// Set DisplayConfig source scale
        /// </summary>
        /// <param name="scaleIndex">Scale index.</param>
        private void SetDisplayConfigSourceScale(int scaleIndex)
        {
            Log.Write("(+) scaleIndex = " + scaleIndex);

            var request = new DisplayConfigSourceScaleSet();

            request.Header.Size = (uint)Marshal.SizeOf(typeof(DisplayConfigSourceScaleSet));
            request.Header.AdapterID = this.PathInfo.sourceInfo.adapterId;
            request.Header.ID = this.PathInfo.sourceInfo.id;
            request.Header.Type = DisplayConfigDeviceInfoType.DISPLAYCONFIG_DEVICE_INFO_SET_SCALE;

            // Scale carries the signed offset from the recommended step that ChangeScale computed,
            // not a percentage or a table position.
            request.Scale = scaleIndex;

            var result = NativeDisplay.DisplayConfigSetDeviceInfo(ref request);
            Log.Write("error = " + result);
        }
    }
}
