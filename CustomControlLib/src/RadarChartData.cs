/*
 * Holds one radar sector's angle limits in degrees and its radial samples.
 */
namespace CustomControl
{
	public class RadarChartData
	{
		public float startAngle;
		public float endAngle;
		public float maxRange;
		public float minRange;
		public int[] data;
	}
}
