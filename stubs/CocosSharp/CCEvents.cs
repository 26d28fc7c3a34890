// Stand-in for the CocosSharp engine's touch events (CCTouch, CCEvent, CCEventListener,
// CCEventListenerTouchAllAtOnce), with only the members the shared code uses.
using System;
using System.Collections.Generic;

namespace CocosSharp
{
    public class CCTouch
    {
        public int Id { get; }
        public CCPoint Location { get; }

        public CCTouch(int id, CCPoint location)
        {
            Id = id;
            Location = location;
        }
    }

    public class CCEvent
    {
    }

    public class CCEventListener
    {
    }

    public class CCEventListenerTouchAllAtOnce : CCEventListener
    {
        public Action<List<CCTouch>, CCEvent> OnTouchesBegan { get; set; }
        public Action<List<CCTouch>, CCEvent> OnTouchesMoved { get; set; }
        public Action<List<CCTouch>, CCEvent> OnTouchesEnded { get; set; }
        public Action<List<CCTouch>, CCEvent> OnTouchesCancelled { get; set; }
    }
}
