/*
 * Holds the factory, reference-plane and transometer calibration objects built for one
 * AbstractIVA, and re-raises the reference plane's status changes as its own event with itself as
 * sender.
 */
using System;
using System.Net.Sockets;
using System.Xml.Serialization;
using Mirotix.Platform;
using Gardezo.IVACommon;

namespace Gardezo.IVACore
{
	/// <summary>
	/// The <typeparamref name="Calibration"/> class provides access to the
	/// factory, reference plane and transometer calibration data.
	/// </summary>
	public class Calibration
	{
		public Calibration(AbstractIVA iva)
		{
			Factory = new BaseCalibration (iva);
			ReferencePlane = new ReferencePlaneData ();
			Transometer = new TransometerData ();
		}

		public BaseCalibration Factory { get; set; }

		ReferencePlaneData m_referencePlane;
		public ReferencePlaneData ReferencePlane
		{
			get { return m_referencePlane; }
			set
			{
				if (m_referencePlane != value)
				{
					if (m_referencePlane != null)
					{
						m_referencePlane.StatusChanged -= OnReferencePlaneStatusChanged;
					}
					else
					{
						// Only the first assignment, made by the constructor, has nothing to
						// detach; the NotCalibrated notice raised here reaches no one, since no
						// handler can have subscribed yet.
						OnReferencePlaneStatusChanged(this, new ChangeEventArgs<CalStatus>(CalStatus.NotCalibrated, CalStatus.NotCalibrated));
					}
					m_referencePlane = value;
					m_referencePlane.StatusChanged += OnReferencePlaneStatusChanged;
				}
			}
		}
		public event EventHandler<ChangeEventArgs<CalStatus>> ReferencePlaneStatusChanged;
		void OnReferencePlaneStatusChanged(object sender, ChangeEventArgs<CalStatus> e)
		{
			// Copying the delegate to a local keeps a handler removed on another thread between
			// check and call from causing a null invocation.
			var status = ReferencePlaneStatusChanged;
			if (status != null) status(this, e);
		}

		TransometerData m_transometer;
		public TransometerData Transometer
		{ 
			get { return m_transometer; }
			set { m_transometer = value; }
		}
	}
}
