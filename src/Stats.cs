/*
 * Collects float samples and, on Calculate, fills sum, min, max and avg. Calculate returns the
 * object itself, so calls chain as GetAveragePingMs does.
 */
using System.Collections.Generic;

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
    this.min = -1f;
    this.max = -1f;
    foreach (float value in this.values)
    {
      // Each value is truncated toward zero first, so 12.9 counts as 12; -1 marks min and max as
      // unset.
      int current = (int) value;
      this.sum += current;
      if (this.min == -1f || current < this.min)
        this.min = current;
      if (this.max == -1f || current > this.max)
        this.max = current;
    }
    // With no values, 0/0 gives NaN for avg, and min and max stay -1.
    this.avg = this.sum / this.values.Count;
    return this;
  }

  public override string ToString()
  {
    return "Avg: " + this.avg.ToString("0.00") + ", Min: " + this.min.ToString("0.00") + ", Max: " + this.max.ToString("0.00") + ", Sum: " + this.sum.ToString("0.00");
  }
}
