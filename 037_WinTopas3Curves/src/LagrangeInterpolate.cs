/*
 * Stores sample pairs in insertion order and evaluates the Lagrange polynomial through all of them
 * at a given x.
 */
using System.Collections;

namespace WinTopas3Curves 
{
	public class LagrangeInterpolate 
	{
		private readonly ArrayList _allX; 
		private readonly ArrayList _allY; 

		public LagrangeInterpolate() 
		{ 
			_allX = new ArrayList(); 
			_allY = new ArrayList();
		} 

		public void Add(double x, double y) 
		{ 
			_allX.Add(x); 
			_allY.Add(y); 
		} 

		public double InterpolateX(double x) 
		{ 
			double result = 0; 


			// Each term is y_i times the product of (x − x_j)/(x_i − x_j) over j ≠ i. For example,
			// (0,0) and (2,4) at x = 1 give 4 × 1/2 = 2. Two equal x values make a denominator
			// zero.
			for (int i = 0; i <= _allX.Count - 1; i++) 
			{ 
				double numerator = 1; 
				double denominator = 1; 

				for (int j = 0; j <= _allX.Count - 1; j++) 
				{ 
					if (j != i) 
					{ 
						numerator *= (x - (double)_allX[j]);
						denominator *= ((double)_allX[i] - (double)_allX[j]);
					}
				}

				result = result + (double)_allY[i] * (numerator / denominator); 
			} 

			return result; 
		} 
	} 
}
