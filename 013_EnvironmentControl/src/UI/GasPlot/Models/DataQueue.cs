/*
 * Holds a fixed number of samples, drops the oldest when full, and converts them to plot points
 * whose newest sample sits at time zero; one lock guards both operations.
 */
using OxyPlot;

namespace EnvironmentControl.UI.GasPlot.Models
{
    public class DataQueue
    {
        private Queue<double> data;
        private int capacity;
        private object objectLock = new();

        public DataQueue(int capacity)
        {
            this.capacity = capacity;
            this.data = new Queue<double>(capacity);
        }

        public void Add(double value)
        {
            lock (objectLock)
            {
                // Dropping before adding keeps Count at or below capacity.
                if (data.Count == capacity)
                {
                    data.Dequeue();
                }

                data.Enqueue(value);
            }
        }

        public List<DataPoint> GetDataPoints(int interval)
        {
            lock (objectLock)
            {
                List<DataPoint> dataPoints = [];
                // With 3 samples and interval 1, time starts at -3 and the points fall at -2, -1
                // and 0 seconds; dividing by 60 gives minutes.
                double time = -1 * data.Count * interval;
                foreach (var d in data)
                {
                    time += interval;
                    dataPoints.Add(new DataPoint(time / 60, d));
                }
                return dataPoints;
            }
        }
    }
}
