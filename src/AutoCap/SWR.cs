using System;
using System.Linq;
using System.Numerics;

namespace NORMETO.AutoCap
{
	public static class SWR
	{

		// Calculates SWR from impedances, or Complex Numbers.
		// Zo: The desired system impedance (real number).
		// Zl: The load impedance (complex number).
		// Calculate reflection coefficient then use it to calculate SWR.
		public static double ComputeSWR(Complex Zo, Complex Zl)
		{
			// Reflection magnitude rho is in [0, 1) for a passive load. Example: Zo = 50, Zl = 100
			// gives rho = 1/3 and SWR = 2.
			double rho = Complex.Abs((Zl - Zo) / (Zl + Zo));
			// As rho nears 1 the SWR grows without bound; rho = 1 divides by zero and gives
			// infinity.
			return (1.0 + rho) / (1.0 - rho);
		}

		/// <summary>
		/// R and Phi are the load impedance as magnitude and phase in degrees.
		/// </summary>
		public static double ComputeSWR(double Zo, double R, double Phi)
		{
			return ComputeSWR(new Complex(Zo, 0.0),
				Complex.FromPolarCoordinates(R, DegreeToRadian(Phi)));
		}

		private static double DegreeToRadian(double angleInDegrees)
		{
			return Math.PI * angleInDegrees / 180.0;
		}
	}
}
