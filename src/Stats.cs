using System.Collections.Generic;
using System.Linq;

public class Stats
{
  public float avg;
  public float min;
  public float max;
  public float sum;
  private List<float> values = new List<float>();

  public void AddValue(float val)
  {
    this.values.Add(val);
  }

  public Stats Calculate()
  {
    this.sum = 0.0f;
    // -1 marks "no value yet" for min and max.
    this.min = -1f;
    this.max = -1f;
    using (List<float>.Enumerator enumerator = this.values.GetEnumerator())
    {
      while (enumerator.MoveNext())
      {
        // Values are truncated to whole numbers before they are summed.
        int current = (int) enumerator.Current;
        this.sum += (float) current;
        if ((double) this.min == -1.0 || (double) current < (double) this.min)
          this.min = (float) current;
        if ((double) this.max == -1.0 || (double) current > (double) this.max)
          this.max = (float) current;
      }
    }
    // With no values this is 0/0, giving NaN.
    this.avg = this.sum / (float) this.values.Count<float>();
    return this;
  }

  public override string ToString()
  {
    return "Avg: " + this.avg.ToString("0.00") + ", Min: " + this.min.ToString("0.00") + ", Max: " + this.max.ToString("0.00") + ", Sum: " + this.sum.ToString("0.00");
  }
}
